/*
 * Draws a list header row on top of the base button: a bold label at the left, a regular-weight
 * value right-aligned at the right, and a 1 dp light gray divider along the bottom. Changing Value
 * repaints the row.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Util;

namespace PeldaTro.CustomViews.Implementations
{
    public class ListElementHeaderButton : DropDownListViewButton
    {
        string textValue = "";

        Paint textP;

        public string Value
        {
            get
            {
                return textValue;
            }
            set
            {
                textValue = value;
                Invalidate();
            }
        }

        public ListElementHeaderButton(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public ListElementHeaderButton(Context context) : base(context) { Initialize(); }
        public ListElementHeaderButton(Context context, IAttributeSet attrs) : base(context, attrs) { Initialize(); }
        public ListElementHeaderButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Initialize(); }

        private void Initialize()
        {
            textP = new Paint();
            // p is the base class's paint field; it is created here before Draw uses it.
            p = new Paint();

            textP.Color = Color.ParseColor("#3A3A3A");
            textP.FakeBoldText = true;
            textP.TextSize = 15 * Context.Resources.DisplayMetrics.Density;
            textP.AntiAlias = true;
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);

            p.Color = Color.ParseColor("#EEEEEE");
            canvas.DrawRect(new RectF(0, Height - 1 * Context.Resources.DisplayMetrics.Density, Width, Height), p);

            // One paint serves both strings, so its bold flag is switched before each. The value's
            // width is measured after the flag is cleared.
            textP.FakeBoldText = true;
            canvas.DrawText(Text, 10 * Context.Resources.DisplayMetrics.Density, Height / 2f + 5 * Context.Resources.DisplayMetrics.Density, textP);

            textP.FakeBoldText = false;
            // Right-aligns the value 10 dp from the edge; both baselines sit 5 dp below the
            // middle.
            canvas.DrawText(textValue, Width - textP.MeasureText(textValue) - 10 * Context.Resources.DisplayMetrics.Density, Height / 2f + 5 * Context.Resources.DisplayMetrics.Density, textP);
        }
    }
}
