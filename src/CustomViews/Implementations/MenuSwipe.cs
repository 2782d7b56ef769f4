/*
 * Detects a rightward swipe over the main layout and turns it into navigation: it opens the main
 * menu, or goes back when the swipe starts at the left edge. Down records the start point and
 * decides what a swipe may do. Move fires the action once the finger has moved far enough right
 * while staying level. OnInterceptTouchEvent sends both events to the same logic so swipes over
 * child views are caught, and it takes over the gesture once it fires.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using solvelor.PeldaTro;
using GarneMex;

namespace PeldaTro.CustomViews.Implementations
{
	public sealed class MenuSwipe : LinearLayout
	{ 
        private Boolean canTrigger;
        private Boolean triggered;
        private Boolean goBack;
        private float first_x;
        private float first_y;

        private Main MainActivity;
		public MenuSwipe(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public MenuSwipe(Context context, IAttributeSet attrs):  base (context, attrs)
		{
            // The view has to be inflated with the Main activity as its context; otherwise this
            // cast throws.
            MainActivity = (Main)context;
		}


        public override Boolean OnTouchEvent(MotionEvent e)
        {
     
			// No gesture is tracked until navigation exists.
			if (MainActivity.NavigationController == null)
				return false;
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    canTrigger = false;
                    triggered = false;
                    goBack = false;
                    first_x = e.GetX();
                    first_y = e.GetY();
                    // If the menu is reachable, a swipe from any start point can fire, and an edge
                    // start with back available goes back instead of opening the menu. Otherwise,
                    // only an edge start with back available can fire. The edge is the first 20
                    // dp, e.g. 40 px at density 2.
                    if (MainActivity.NavigationController.MainMenuReachable())
                    {
                        canTrigger = true;
                        if (first_x < (20 * Context.Resources.DisplayMetrics.Density) && MainActivity.NavigationController.CanGoBack())
                            goBack = true;
                    } else {
                        if (first_x < (20 * Context.Resources.DisplayMetrics.Density) && MainActivity.NavigationController.CanGoBack())
                        {
                            goBack = true;
                            canTrigger = true;
                        }
                    }
                
                    break;
                case MotionEventActions.Move:
                
                    // Fires once per gesture: more than 20 dp to the right and less than 25 dp up
                    // or down from the start. At density 2, a move from (10, 300) to (60, 320)
                    // qualifies, since 50 > 40 and 20 < 50.
                    if (canTrigger && !triggered)
                        if (((e.GetX() - first_x) > (20 * Context.Resources.DisplayMetrics.Density))
                            && ((e.GetY() - first_y) < (25 * Context.Resources.DisplayMetrics.Density))
                            && ((e.GetY() - first_y) > (-25 * Context.Resources.DisplayMetrics.Density)))
                        {
                            if (goBack)
                                Main.MainActivity.NavigationController.GoBack(true);
                            else
                                Main.MainActivity.NavigationController.MainMenuOpen();
                            
                            triggered = true;

                            return true;
                        }
                    break;

            }

            return false;
        }
        
        public override Boolean OnInterceptTouchEvent(MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    this.OnTouchEvent(e);
                    break;
                case MotionEventActions.Move:
                    // Returning true takes the rest of the gesture away from child views, which
                    // receive a cancel.
                    if (this.OnTouchEvent(e))
                        return true;
                    break;

            }
            return false;
        }
	}
}
