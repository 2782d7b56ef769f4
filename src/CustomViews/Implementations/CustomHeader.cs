/*
 * Paints a header bar entirely by hand: a vertical gradient body between two 1 dp edge lines, a
 * lighter line at the top and a darker one at the bottom. The paint is shared, so its shader is
 * cleared before the solid lines are drawn.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using solvelor.PeldaTro;
using GarneMex;

namespace PeldaTro.CustomViews.Implementations
{
	public class CustomHeader : LinearLayout
	{
		protected Paint p = new Paint();
		
		public CustomHeader(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}
		
		public CustomHeader(Context context) : base(context)
		{
			Initialize();
		}
		
		public CustomHeader(Context context , IAttributeSet attrs) : base(context, attrs)
		{
			Initialize();
		}
		
		private void Initialize()
		{
			p.AntiAlias = true;
		}
		
		public override void Draw(Canvas canvas)
		{
			int x0 = 0;
			int y0 = 0;
			int x1 = 0;
			int y1 = this.Height / 2;
			// The gradient runs from the top to mid-height, and Clamp then holds the second color
			// over the lower half.
			Shader lg = new LinearGradient(x0, y0, x1, y1, Color.ParseColor("#696B71"), Color.ParseColor("#515357"), Shader.TileMode.Clamp);
			p.SetShader(lg);
			// The body is inset 1 dp at the top and bottom, leaving room for the two edge lines.
			canvas.DrawRect(new RectF(0, 0 + 1 * Context.Resources.DisplayMetrics.Density, Width, Height - 1 * Context.Resources.DisplayMetrics.Density), p);
			p.SetShader(null);
			
			p.Color = Color.ParseColor("#999999");
			canvas.DrawRect(new RectF(0, 0, Width, 1 * Context.Resources.DisplayMetrics.Density), p);
			p.Color = Color.ParseColor("#333333");
			canvas.DrawRect(new RectF(0, Height - 1 * Context.Resources.DisplayMetrics.Density, Width, Height), p);
		}
	}
}
