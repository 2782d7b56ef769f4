/*
 * Builds a fixed-height white row with a bold black caption on the left and a gray value on the
 * right. Both constructors run initialize first, because it creates the two TextViews they then
 * fill; the value stays empty when only a caption is given. Sizes scale with screen density: at
 * density 2 the row is 100 px tall with 30 px side padding.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;

namespace PeldaTro.CustomViews.Elements {
	public class StringElement : LinearLayout {
		public TextView Caption;
		public TextView Value;

		public StringElement(Context context, string caption) : base(context) {
			initialize(context);
			Caption.Text = caption;
		}

		public StringElement(Context context, string caption, string value) : base(context) {
			initialize(context);
			Caption.Text = caption;
			Value.Text = value;
		}

		void initialize(Context context) {
			Android.Widget.LinearLayout.LayoutParams layoutParams = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent, (int)(50 * base.Context.Resources.DisplayMetrics.Density));
			// Half a density-independent pixel, truncated by the cast: density 2 gives 1 px,
			// density 1 gives 0.
			layoutParams.BottomMargin = (int)(context.Resources.DisplayMetrics.Density * 0.5);
			this.LayoutParameters = layoutParams;

			this.SetBackgroundColor(Color.White);
			this.Orientation = Android.Widget.Orientation.Horizontal;

			Caption = new TextView(context);
			Caption.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
			Value = new TextView(context);

			int sideMargin = (int)(context.Resources.DisplayMetrics.Density * 15);
			Caption.SetPadding(sideMargin, 0, sideMargin, 0);
			Value.SetPadding(sideMargin, 0, sideMargin, 0);

			// Both views share one params object with weight 1, so they split the row width
			// equally.
			Android.Widget.LinearLayout.LayoutParams textLp = new LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent, LayoutParams.MatchParent);
			textLp.Weight = 1;
			Caption.LayoutParameters = textLp;
			Value.LayoutParameters = textLp;

			Caption.Gravity = Android.Views.GravityFlags.Left | Android.Views.GravityFlags.CenterVertical;
			Value.Gravity = Android.Views.GravityFlags.Right | Android.Views.GravityFlags.CenterVertical;

			Caption.SetTextColor(Color.Black);
			Value.SetTextColor(Color.Gray);

			this.AddView(Caption);
			this.AddView(Value);
		}
	}
}
