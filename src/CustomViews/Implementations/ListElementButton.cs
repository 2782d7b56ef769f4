/*
 * Draws a list row button. An optional Image sits at the left padding and is scaled down to fit
 * the height. The bold Text label follows it, Value is drawn right-aligned at normal weight, and a
 * 1dp light line runs along the bottom. The three Context constructors run Initialize, which sets
 * up the paints and 10dp side padding that Draw uses.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Util;

namespace PeldaTro.CustomViews.Implementations
{
    public class ListElementButton : DropDownListViewButton
    {
        public string Value
        {
            get
            {
                return textValue;
            }
            set
            {
                textValue = value;
                // Invalidate schedules a redraw, so the new value shows.
                Invalidate();
            }
        }
        /// <summary>
        /// Assigning Image does not redraw by itself; it appears on the next Draw.
        /// </summary>
        public Bitmap Image;

        private string textValue = "";
        private Paint textP;
        private RectF bitmapRect;

        public ListElementButton(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public ListElementButton(Context context) : base(context)
        {
            Initialize();
        }

        public ListElementButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public ListElementButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        private void Initialize()
        {
            textP = new Paint();
            textP.Color = Color.ParseColor("#3A3A3A");
            textP.FakeBoldText = true;
            // Scaled by density to 15dp, e.g. 30px at density 2.
            textP.TextSize = 15 * Context.Resources.DisplayMetrics.Density;
            textP.AntiAlias = true;

            // Replaces the base class paint p; Draw uses it for both the bitmap and the bottom
            // line.
            p = new Paint();

            bitmapRect = new RectF();

            var marg = (int)(10 * Context.Resources.DisplayMetrics.Density);
            this.SetPadding(marg, 0, marg, 0);
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            p.Color = Color.ParseColor("#EEEEEE");

            float imageOffset = PaddingLeft;
            
            if (Image != null)
            {
                var scale = 1.0f;
                // Only shrinks: a 120px-high image in a 60px-high view gets scale 0.5, while
                // shorter images keep their own size.
                if (Image.Height > Height) scale = (float)Height / Image.Height;

                var h = Image.Height * scale;
                var w = Image.Width * scale;
                // Centres the image vertically, e.g. view height 80 and image height 40 give top
                // 20 and bottom 60.
                bitmapRect.Top = (Height - h) / 2;
                bitmapRect.Bottom = bitmapRect.Top + h;
                bitmapRect.Left = PaddingLeft;
                bitmapRect.Right = bitmapRect.Left + w;

                canvas.DrawBitmap(Image, null, bitmapRect, p);
                imageOffset = bitmapRect.Right + (int)(10 * Context.Resources.DisplayMetrics.Density);
            }
            // A strip 1dp high across the full width at the bottom, in the same #EEEEEE colour set
            // on p.
            canvas.DrawRect(new RectF(0, Height - 1 * Context.Resources.DisplayMetrics.Density, Width, Height), p);

            // One paint serves both texts, so boldness is set again before each one.
            textP.FakeBoldText = true;
            canvas.DrawText(Text, imageOffset, Height / 2f + 5 * Context.Resources.DisplayMetrics.Density, textP);

            textP.FakeBoldText = false;
            // Right-aligns the value: x = Width minus the text width minus 10dp. Both baselines
            // sit 5dp below the vertical middle.
            canvas.DrawText(textValue, Width - textP.MeasureText(textValue) - 10 * Context.Resources.DisplayMetrics.Density, Height / 2f + 5 * Context.Resources.DisplayMetrics.Density, textP);
        }
    }
}
