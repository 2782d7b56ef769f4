/*
 * Supplies a callback handler whose initialization does nothing.
 */
using Android.Net;
using GarneMex.Callback;

namespace PeldaTro.Handlers
{
    public class MyCallbackHandler : CallbackHandler
    {

        public override void InitAbstract()
        {

        }
    }
}
