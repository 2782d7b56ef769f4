/*
 * Trunk records keep their raw key/value map in Values. The four subclasses add nothing; their
 * runtime type only marks whether a trunk carries calls, voicemail, SMS or email.
 */
using System;
using System.Collections.Generic;

namespace GarneMex.Networking
{
    public class TrunkBase
    {
        public Dictionary<string, string> Values { get; private set; }

        public TrunkBase(Dictionary<string, string> json)
        {
            Values = json;
        }
    }

    public class CallTrunk : TrunkBase { public CallTrunk(Dictionary<string, string> json) : base(json) { } }
    public class VoicemailTrunk : TrunkBase { public VoicemailTrunk(Dictionary<string, string> json) : base(json) { } }
    public class SMSTrunk : TrunkBase { public SMSTrunk(Dictionary<string, string> json) : base(json) { } }
    public class EmailTrunk : TrunkBase { public EmailTrunk(Dictionary<string, string> json) : base(json) { } }
}
