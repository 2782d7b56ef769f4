/*
 * Declares an empty class with only a parameterless constructor and no state.
 */
using GarneMex.SoftphoneManager;

namespace PeldaTro.misc
{
    public class VoicemailGroup
    {
        public VoicemailGroup()
        {
        }
    }
}
