/*
 * A TextView that skips the platform's text drawing and paints a label-value row itself: bold Text
 * on the left, the Value string right-aligned, and a 1 dp bottom divider.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;
using System;

namespace PeldaTro.CustomViews.Implementations
{
    public class ListElementTextView : TextView
    {
		string textValue = "";

		Paint textP;
		Paint p;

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

		public ListElementTextView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public ListElementTextView(Context context) : base(context) { Initialize(); }
		public ListElementTextView(Context context, IAttributeSet attrs) : base(context, attrs) { Initialize(); }
		public ListElementTextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Initialize(); }

		private void Initialize()
		{
			textP = new Paint();
			textP.Color = Color.ParseColor("#000000");
			textP.TextSize = 14 * Context.Resources.DisplayMetrics.Density;
			textP.AntiAlias = true;

			Text = "";
			p = new Paint();
		}

		/// <summary>
		/// Does not call base.Draw, so the TextView's own text and background are not painted; only
		/// what this method draws shows.
		/// </summary>
		public override void Draw(Canvas canvas)
		{
			p.Color = Color.ParseColor("#EEEEEE");
			canvas.DrawRect(new RectF(0, Height - 1 * Context.Resources.DisplayMetrics.Density, Width, Height), p);

			textP.FakeBoldText = true;
			System.Console.WriteLine(Text);
			canvas.DrawText(Text, 10 * Context.Resources.DisplayMetrics.Density, Height / 2f + 5 * Context.Resources.DisplayMetrics.Density, textP);

			textP.FakeBoldText = false;
			// The value ends 10 dp from the right edge: x = Width − its measured width − 10 dp.
			canvas.DrawText(textValue, Width - textP.MeasureText(textValue) - 10 * Context.Resources.DisplayMetrics.Density, Height / 2f + 5 * Context.Resources.DisplayMetrics.Density, textP);
		}
	}
}
