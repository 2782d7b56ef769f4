/*
 * Placeholder row: a white 50dp LinearLayout that paints its Title in gray, antialiased 16dp text,
 * 15dp from the left with its baseline at 30dp. Title is public and read on every draw, so a
 * changed value appears on the next redraw. A null Title leaves only the background.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using static GarneMex.ProgramManager;

namespace PeldaTro.CustomViews.Implementations {
    public class DummyView : LinearLayout {
        private Paint titleText = new Paint();
        public string Title;

        public DummyView(System.IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) {
        }

        public DummyView(Context context, string title) : base(context) {
            Title = title;
            initialize();
        }
        private void initialize() {
            LayoutParams layoutParams = new LayoutParams(LayoutParams.MatchParent, (int)(50 * Context.Resources.DisplayMetrics.Density));
            this.LayoutParameters = layoutParams;
            // The text size is in pixels, so it is scaled by density to match the dp-based
            // position used in Draw.
            titleText.TextSize = 16 * Context.Resources.DisplayMetrics.Density;
            titleText.AntiAlias = true;
            titleText.Color = Color.Gray;
            SetBackgroundColor(Color.White);
        }

        public override void Draw(Canvas canvas) {
            base.Draw(canvas);
            if (Title != null) {
                canvas.DrawText(Title, Context.Resources.DisplayMetrics.Density * 15, Context.Resources.DisplayMetrics.Density * 30, titleText);
            }
        }
    }
}
