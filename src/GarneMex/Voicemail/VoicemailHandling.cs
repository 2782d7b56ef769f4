/*
 * Turns a dictionary of voicemails into a filtered list of messages.
 */
using System.Collections.Generic;

namespace GarneMex.Voicemail
{
    public delegate List<VoicemailMessage> VoicemailFilter(Dictionary<string, VoicemailMessage> voicemails);
}
