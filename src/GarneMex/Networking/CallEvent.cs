/*
 * Wraps one call event's key/value map. Each subclass adds no members and only lets a consumer
 * tell the kind of event by its runtime type rather than by a field. Every constructor keeps the
 * passed dictionary in Values.
 */
using System;
using System.Collections.Generic;

namespace GarneMex.Networking
{
    // One event of a call; the subclass tells the event's "type".
    public class CallEvent
    {
        /// <summary>
        /// Holds the very dictionary object the constructor received, so later changes the caller
        /// makes to it show here. The setter is private, so the reference itself does not change
        /// after construction.
        /// </summary>
        public Dictionary<string, string> Values { get; private set; }

        public CallEvent(Dictionary<string, string> json)
        {
            Values = json;
        }
    }

    /// <summary>
    /// Each subclass only forwards its dictionary to the base constructor.
    /// </summary>
    public class CallStart : CallEvent { public CallStart(Dictionary<string, string> json) : base(json) { } }
    public class CallTransferToLocal : CallEvent { public CallTransferToLocal(Dictionary<string, string> json) : base(json) { } }
    public class CallTransferToNumber : CallEvent { public CallTransferToNumber(Dictionary<string, string> json) : base(json) { } }
    public class CallTransferStart : CallEvent { public CallTransferStart(Dictionary<string, string> json) : base(json) { } }
    public class CallTransferAtHand : CallEvent { public CallTransferAtHand(Dictionary<string, string> json) : base(json) { } }
    public class CallTransferSpecific : CallEvent { public CallTransferSpecific(Dictionary<string, string> json) : base(json) { } }
    public class CallTransferInitiateStart : CallEvent { public CallTransferInitiateStart(Dictionary<string, string> json) : base(json) { } }
    public class CallTransferFail : CallEvent { public CallTransferFail(Dictionary<string, string> json) : base(json) { } }
    public class CallTransferComplete : CallEvent { public CallTransferComplete(Dictionary<string, string> json) : base(json) { } }
    public class CallConference : CallEvent { public CallConference(Dictionary<string, string> json) : base(json) { } }
    public class CallDtmf : CallEvent { public CallDtmf(Dictionary<string, string> json) : base(json) { } }
    public class CallRelease : CallEvent { public CallRelease(Dictionary<string, string> json) : base(json) { } }
    public class CallReceive : CallEvent { public CallReceive(Dictionary<string, string> json) : base(json) { } }
    public class CallPlayAnnouncement : CallEvent { public CallPlayAnnouncement(Dictionary<string, string> json) : base(json) { } }
}
