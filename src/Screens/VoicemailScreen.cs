/*
 * Voicemail screen that marks the voicemail handler's page as active while shown and asks for more
 * messages each time it appears. The notification bar is hidden once the screen has loaded.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Speech.Tts;
using Android.Views;
using Android.Widget;

using PeldaTro.CustomViews;
using GarneMex;
using PeldaTro.CustomViews.Implementations;


namespace PeldaTro.Screens
{
    public class VoicemailScreen : ScreenSolvelor
    {
        public VoicemailScreen(Activity activity, View rootView, string title)
            : base(activity, rootView, title)
        {
            // RootView is set again with the same view the base constructor already received.
            RootView = rootView;
        }

        public override void OnScreenLoaded() {
            base.OnScreenLoaded();

            ShowNotificationBar = false;
        }

        public override void OnScreenWillAppear() {
            base.OnScreenWillAppear();
            ProgramManager.VoicemailHandler.PageIsActive = true;
            ProgramManager.VoicemailHandler.GetMoreMessages();
        }

        public override void OnScreenDidDisappear() {
            // The page is marked inactive before the base call runs.
            ProgramManager.VoicemailHandler.PageIsActive = false;
            base.OnScreenDidDisappear();
        }
    }
}
