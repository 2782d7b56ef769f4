/*
 * A section header label that paints itself: a 30 dp tall row filled with a light background, with
 * the text drawn bold in dark gray. Draw replaces TextView's own rendering, so only Text is read
 * and the TextView's styling does not affect the output.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using GarneMex.Contacts;

namespace PeldaTro.CustomViews.Implementations
{
	public sealed class StringHeader : TextView
	{
		private Android.Graphics.Color bgColor;
		private Paint p = new Paint();
		private bool init;
		public StringHeader(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{

		}

		public StringHeader (Context context, IAttributeSet attributes):  base (context, attributes)
		{
			Init (context);
		}

		public StringHeader (Context context, string stri) : base (context)
		{
			Text = stri;
			Init(context);
		}
		
		private void Init(Context context)
		{
			p.TextSize = 16 * Context.Resources.DisplayMetrics.Density;
			Android.Widget.AbsListView.LayoutParams tparams = new AbsListView.LayoutParams(LayoutParams.MatchParent, (int)(30 * Context.Resources.DisplayMetrics.Density));
			p.AntiAlias = true;
			this.LayoutParameters = tparams;
			bgColor = Color.ParseColor("#EEEEEE");	
			p.Color = Color.DarkGray;
			p.FakeBoldText = true;
			
		}
		
		public override void Draw(Canvas canvas)
		{
			
			p.Color = bgColor;
			canvas.DrawRect(0, 0, Width, Height, p);
			
			p.Color = Color.DarkGray;
			// The text starts 12 dp from the left, with its baseline 9 dp above the bottom, e.g.
			// at 42 px in a 60 px row at density 2. The single paint is recolored before each of
			// the two passes.
			canvas.DrawText(Text, 12 * Context.Resources.DisplayMetrics.Density, Height - 9 * Context.Resources.DisplayMetrics.Density, p);
			
		}
		

	}
}
