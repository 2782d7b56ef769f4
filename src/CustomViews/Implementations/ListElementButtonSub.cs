/*
 * A button that draws its own flat look: a light gray box with a 1 px black border and bold black
 * text.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using System;

namespace PeldaTro.CustomViews.Implementations
{
	public class ListElementButtonSub : Android.Widget.Button
	{
		Paint textP;
		Paint p;

		public ListElementButtonSub(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public ListElementButtonSub(Context context) : base(context) { Initialize(); }
		public ListElementButtonSub(Context context, IAttributeSet attrs) : base(context, attrs) { Initialize(); }
		public ListElementButtonSub(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Initialize(); }

		private void Initialize()
		{
			textP = new Paint();
			textP.Color = Color.Black;
			textP.FakeBoldText = true;
			textP.TextSize = 15 * Context.Resources.DisplayMetrics.Density;
			p = new Paint();
		}

		public override void Draw(Canvas canvas)
		{
			LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(-1, -1)
			{
				LeftMargin = (int)(solvelor.PeldaTro.Main.Margin * 2 * Context.Resources.DisplayMetrics.Density),
				RightMargin = (int)(solvelor.PeldaTro.Main.Margin * Context.Resources.DisplayMetrics.Density)
			};

			p.Color = Color.Black;
			// The black fill, followed by a light gray fill inset by 1 px, leaves a 1 px black
			// border.
			canvas.DrawRect(new RectF(0, 0, Width, Height), p);

			p.Color = Color.LightGray;
			canvas.DrawRect(new RectF(1, 1, Width - 1, Height - 1), p);

			// There is no base.Draw call, so only this custom drawing shows. The text starts 25 px
			// from the left, with its baseline 10 px below the vertical middle.
			canvas.DrawText(Text, 25, Height / 2 + 10, textP);
		}
	}
}
