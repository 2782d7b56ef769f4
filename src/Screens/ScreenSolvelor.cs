/*
 * Base class for screens: it holds the root view, the title and the flags that control which bars
 * and buttons a navigation controller draws. The lifecycle entry points WillAppear, DidAppear,
 * WillDisappear and DidDisappear forward to virtual On… hooks for subclasses to override. The
 * DidAppear and DidDisappear hooks are guarded by Visible, so each fires once per actual
 * transition. Both constructors call OnScreenLoaded, so a subclass override runs before that
 * subclass's own constructor body.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.App;
using PeldaTro.Pages;

namespace PeldaTro.Screens
{
    public class ScreenSolvelor
    {
        /// <summary>
        /// Set externally; while null, RedrawBottomToolbar does nothing.
        /// </summary>
        public NavigationController NavigationController;
        public View RootView, NotificationContainer;
        public object ScreenObject;
        public bool Presented;
        public string Title = "";
        public bool ShowToolBar, ShowTitleBar = true, ShowBackButton = true, ShowMyStatusButton = true, ShowNotificationBar = true, Visible;
        public List<TopBarButton> TopBarButtonsLeft, TopBarButtonsRight;
        public List<BarButton> BottomToolBarButtons;

        protected Activity Activity;
        public bool Appearing => appearing;
        bool appearing;
        public bool Disappearing => disappearing;
        bool disappearing;

        public ScreenSolvelor(Activity activity, View rootView, string title)
        {
            Title = title;
            RootView = rootView;
            Activity = activity;
            OnScreenLoaded();
        }

        public ScreenSolvelor(Activity activity, View rootView, string title, object screenObject)
        {
            Title = title;
            RootView = rootView;
            Activity = activity;
            ScreenObject = screenObject;
            OnScreenLoaded();
        }

        public void WillAppear()
        {
            OnScreenWillAppear();
        }

        public void DidAppear()
        {
            // Repeated DidAppear calls while already visible are ignored, so OnScreenDidAppear
            // does not run twice.
            if (!Visible)
            {
                Visible = true;
                OnScreenDidAppear();
            }
        }

        public void WillDisappear()
        {
            OnScreenWillDisappear();
        }

        public void DidDisappear()
        {
            // A DidDisappear call on a screen that never appeared, or already disappeared, does
            // not invoke OnScreenDidDisappear.
            if (Visible)
            {
                Visible = false;
                OnScreenDidDisappear();
            }
        }

        public void RedrawBottomToolbar()
        {
            if (NavigationController != null)
            {
                NavigationController.RedrawBottomToolBar(this);
            }
        }

        /// <summary>
        /// Called from the base constructor, before any fields assigned in a subclass constructor
        /// are set.
        /// </summary>
        public virtual void OnScreenLoaded()
        {            
        }

        public virtual void OnScreenWillAppear()
        {            
        }

        public virtual void OnScreenDidAppear()
        {            
        }

        public virtual void OnScreenWillDisappear()
        {            
        }

        public virtual void OnScreenDidDisappear()
        {            
        }
    }
}
