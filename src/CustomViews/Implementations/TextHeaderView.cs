/*
 * A TextView drawn as a tab-shaped header: a light gray rounded box, as wide as the measured text
 * plus 50 px, with a 1 px black outline and bold black text.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace PeldaTro.CustomViews.Implementations
{
    public class TextHeaderView : TextView
    {
		Paint textP;
		Paint p;

		public TextHeaderView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public TextHeaderView(Context context) : base(context) { Initialize(); }
		public TextHeaderView(Context context, IAttributeSet attrs) : base(context, attrs) { Initialize(); }
		public TextHeaderView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Initialize(); }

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
			var textWidth = textP.MeasureText(Text);

			p.Color = Color.Black;
			// Both boxes reach 25 px below the bottom of the view, so only their rounded top
			// corners fall inside it.
			canvas.DrawRoundRect(new RectF(0, 0, textWidth + 50, Height + 25),
				solvelor.PeldaTro.Main.CornerSize,
				solvelor.PeldaTro.Main.CornerSize,
				p);

			p.Color = Color.LightGray;
			canvas.DrawRoundRect(new RectF(1, 1, textWidth + 48, Height + 23),
				solvelor.PeldaTro.Main.CornerSize,
				solvelor.PeldaTro.Main.CornerSize,
				p);

			// The text starts 25 px in, which centers it within the 50 px of extra width, with its
			// baseline 10 px above the bottom.
			canvas.DrawText(Text, 25, Height - 10, textP);
		}
	}
}
