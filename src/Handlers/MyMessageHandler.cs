/*
 * Supplies a message handler whose initialization does nothing.
 */
using Android.Net;
using GarneMex.Messages;

namespace PeldaTro.Handlers
{
    public class MyMessageHandler : MessageHandler
    {

        public override void InitAbstract()
        {
           
        }
    }
}
