/*
 * Extension screen whose lifecycle hooks forward to the base class; on disappearing it also closes
 * the search keyboard of the extensions page.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using PeldaTro.Pages;
using PeldaTro.CustomViews;

using GarneMex;

namespace PeldaTro.Screens
{
    public class ExtensionScreen : ScreenSolvelor
    {
        /// <summary>
        /// Main Constructor
        /// </summary>
        public ExtensionScreen(Activity activity, View rootView, string title) : base(activity, rootView, title)
        {
        }

        public override void OnScreenLoaded() {
            base.OnScreenLoaded ();
        }
            
        public override void OnScreenWillAppear() {
            base.OnScreenWillAppear ();
        }

        /// <summary>
        /// The cast needs PageExtensions to be a MyPageExtensions, otherwise an
        /// InvalidCastException is thrown after the base call has already run.
        /// </summary>
        public override void OnScreenDidDisappear() {
            base.OnScreenDidDisappear ();
            ((MyPageExtensions)ProgramManager.PageExtensions).CloseSearchKeyoard ();
        }
    }
}
