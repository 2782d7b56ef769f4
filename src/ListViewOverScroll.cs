/*
 * A ListView that reports vertical overscroll through OverscrolledEvent. Each OverScrollBy call
 * with a nonzero vertical delta raises the event with that delta and the touch flag. Each finger
 * lift raises it with 0, false and reset set to true, so a listener can add up the deltas and
 * clear them on release.
 */
using System;

using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace PeldaTro
{
    public class ListViewOverScroll : ListView
    {
        public delegate void OverscrolledDelegate(int overscrolledBy, bool isTouch, bool reset);
        public event OverscrolledDelegate OverscrolledEvent;

        public ListViewOverScroll(Context context) : base(context)
        {
            // Always allows overscroll, even when the items fit on screen, so the event can still
            // fire for short lists.
            OverScrollMode = OverScrollMode.Always;
        }

        protected override void OnOverScrolled(int scrollX, int scrollY, bool clampedX, bool clampedY)
        {


            base.OnOverScrolled(scrollX, scrollY, clampedX, clampedY);
        }

        protected override bool OverScrollBy(
            int deltaX, int deltaY,
            int scrollX, int scrollY,
            int scrollRangeX, int scrollRangeY,
            int maxOverScrollX, int maxOverScrollY,
            bool isTouchEvent)
        {
            if (OverscrolledEvent != null && deltaY != 0)
            {
                OverscrolledEvent(deltaY, isTouchEvent, false);
            }

            return base.OverScrollBy(deltaX, deltaY, scrollX, scrollY, scrollRangeX, scrollRangeY,
                maxOverScrollX, maxOverScrollY, isTouchEvent);
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // The reset call comes before the base handler processes the lift.
            if (e.Action == MotionEventActions.Up && OverscrolledEvent != null)
            {
                OverscrolledEvent(0, false, true);
            }

            return base.OnTouchEvent(e);
        }
    }
}
