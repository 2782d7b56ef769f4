/*
 * Voicemail handler subclass that adds nothing: its constructor and InitAbstract are empty.
 */
using GarneMex.Voicemail;

namespace PeldaTro.Handlers
{
    public class MyVoicemailHandler : VoicemailHandler
    {
        public MyVoicemailHandler()
        {
        }

        public override void InitAbstract()
        {
        }
    }
}
