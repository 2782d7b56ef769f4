/*
 * Draws a row with a bold title and an optional gray value line directly on the canvas. Both
 * constructors set the texts and call initialize, which fixes a 50 dp height and sets up the two
 * paints. Draw picks the layout from which of the two strings are non-null.
 */
using System;
using Android.Widget;
using Android.Content;
using Android.Runtime;
using Android.Graphics;
using Android.Views;
using PeldaTro.CustomViews;
using Android.Content.Res;
using PeldaTro.CustomViews.Implementations;


namespace PeldaTro.CustomViews.Implementations
{
    public class TitleValueView : DropDownListViewButton
    {
        public string Title;
        public string Value;

        /// <summary>
        /// These paints are created with the instance, before the constructor body runs, so
        /// initialize can configure them.
        /// </summary>
        Paint titleText = new Paint();
        Paint valueText = new Paint();

        public TitleValueView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public TitleValueView(Context context, string title) : base(context)
        {
            this.Title = title;
            
            this.initialize();
        }

        public TitleValueView(Context context, string title, string value) : base(context)
        {
            this.Title = title;
            this.Value = value;
            
            this.initialize();
        }

        void initialize()
        {
            var l = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)(50* this.Context.Resources.DisplayMetrics.Density));
            this.LayoutParameters = l;
            titleText.TextSize = 16 * this.Context.Resources.DisplayMetrics.Density;
            titleText.FakeBoldText = true;
            titleText.AntiAlias = true;

            valueText.TextSize = 14 * this.Context.Resources.DisplayMetrics.Density;
            valueText.Color = Color.Gray;
            valueText.AntiAlias = true;

            this.SetBackgroundColor(Color.White);
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);

            // With both texts, the title baseline is at 21 dp and the value baseline at 39 dp,
            // each 15 dp from the left. A single text goes near the vertical middle; at density 2
            // and a 100 px height the title baseline is at 50 - 4 = 46 px. With neither text,
            // nothing more is drawn.
            if (this.Title != null && this.Value != null)
            {
                canvas.DrawText(this.Title, (this.Context.Resources.DisplayMetrics.Density * 15), (this.Context.Resources.DisplayMetrics.Density * 21), titleText);
                canvas.DrawText(this.Value, (this.Context.Resources.DisplayMetrics.Density * 15), (this.Context.Resources.DisplayMetrics.Density * 39), valueText);
            }
            else if (this.Title != null)
                canvas.DrawText(this.Title, (this.Context.Resources.DisplayMetrics.Density * 15), this.Height / 2 - (this.Context.Resources.DisplayMetrics.Density * 2), titleText);
            else if (this.Value != null)
                canvas.DrawText(this.Value, (this.Context.Resources.DisplayMetrics.Density * 15), this.Height / 2 - (this.Context.Resources.DisplayMetrics.Density * 1), valueText);
        }
    }
}
