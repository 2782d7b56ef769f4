/*
 * Draws a list row with a bold label on the left, an optional leading image, and a value string
 * right-aligned just before a "next" arrow bitmap, plus a thin bottom divider. Each instance
 * decodes the arrow once at 20 dp. One RectF is reused for both bitmaps, so the arrow's left edge
 * is saved before the image overwrites the rectangle.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using System;

namespace PeldaTro.CustomViews.Implementations
{
	public class ListElementButtonNext : DropDownListViewButton
	{
        public Bitmap Image;
        Bitmap nextImage;
        string textValue = "";
		Paint textP;
		RectF bitmapRect;

		/// <summary>
		/// Setting the value asks for a redraw so the new text appears.
		/// </summary>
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

		public ListElementButtonNext(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public ListElementButtonNext(Context context) : base(context) { Initialize(); }
		public ListElementButtonNext(Context context, IAttributeSet attrs) : base(context, attrs) { Initialize(); }
		public ListElementButtonNext(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Initialize(); }

		private void Initialize()
		{
			// The arrow is scaled to a 20 dp square, for example 60 px at density 3.
			var target = (int)(Context.Resources.DisplayMetrics.Density * 20);
			nextImage = Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Context.Resources, Resource.Drawable.next), target, target, true);

			textP = new Paint();
			textP.Color = Color.ParseColor("#3A3A3A");
			textP.FakeBoldText = true;
			textP.TextSize = 15 * Context.Resources.DisplayMetrics.Density;
			textP.AntiAlias = true;

			p = new Paint();

			bitmapRect = new RectF();

			// Horizontal padding of 10 dp decides where the optional image and the label start.
			var pad = (int)(10 * Context.Resources.DisplayMetrics.Density);
			SetPadding(pad, 0, pad, 0);
		}

		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);

			p.Color = Color.ParseColor("#EEEEEE");

            float left = PaddingLeft;

			float scale = 1;
            // This only shrinks. A bitmap taller than the row is scaled to the row's height, so a
            // 60 px arrow in a 40 px row gives a scale of 0.667; smaller bitmaps keep their size.
            if (nextImage.Height > Height) scale = (float)Height / nextImage.Height;

            var height = nextImage.Height * scale;
            var width = nextImage.Width * scale;

            bitmapRect.Top = (Height - height) / 2;
            bitmapRect.Bottom = bitmapRect.Top + height;
            bitmapRect.Right = Width - 10 * Context.Resources.DisplayMetrics.Density;
            bitmapRect.Left = bitmapRect.Right - width;
            // Left edge of the arrow, kept for placing the value text before bitmapRect is reused.
            var pos = bitmapRect.Left;

            canvas.DrawBitmap(nextImage,
                null,
                bitmapRect,
				p);

            if(Image != null)
            {
                if (Image.Height > Height) scale = (float)Height / Image.Height;

                height = Image.Height * scale;
                width = Image.Width * scale;

                bitmapRect.Top = (Height - height) / 2;
                bitmapRect.Bottom = bitmapRect.Top + height;
                bitmapRect.Left = PaddingLeft;
                bitmapRect.Right = bitmapRect.Left + width;

                canvas.DrawBitmap(Image,
                    null,
                    bitmapRect,
                    p);

                // The label moves to 10 dp past the image's right edge.
                left = bitmapRect.Right + (int)(10 * Context.Resources.DisplayMetrics.Density);
            }

            canvas.DrawRect(new RectF(0, Height - 1 * Context.Resources.DisplayMetrics.Density, Width, Height), p);

			textP.FakeBoldText = true;
			canvas.DrawText(Text, left, Height / 2f + 5 * Context.Resources.DisplayMetrics.Density, textP);

			textP.FakeBoldText = false;
			// The value is right-aligned so it ends 10 dp before the arrow. The bold flag is
			// cleared first so that MeasureText uses the regular weight the value is drawn in.
			canvas.DrawText(textValue, pos - textP.MeasureText(textValue) - 10 * Context.Resources.DisplayMetrics.Density, Height / 2f + 5 * Context.Resources.DisplayMetrics.Density, textP);
		}
	}
}
