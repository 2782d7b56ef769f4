/*
 * Draws a solid triangle that fills the view's bounds, using paint, which defaults to black and is
 * set up by every constructor through Init. PointingLeft chooses which bottom corner holds the
 * right angle, and the path is rebuilt from the current Width and Height on each draw.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace PeldaTro.GraphicObjects
{
    public class ChatTriangleShapeView : View
    {
        public ChatTriangleShapeView(Context context) : base(context) { Init(); }
        public ChatTriangleShapeView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Init(); }
        public ChatTriangleShapeView(Context context, IAttributeSet attrs) : base(context, attrs) { Init(); }

        public Paint paint;
        Path path = new Path();
        /// <summary>
        /// When true, the right angle sits at the bottom-right and the sharp tip at the
        /// bottom-left; when false, the shape is mirrored.
        /// </summary>
        public bool PointingLeft = true;

        void Init()
        {
            paint = new Paint();
            paint.Color = Color.Black;
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            // The Path is a reused field, so it must be cleared or each redraw would add another
            // triangle to it.
            path.Reset();
            if (PointingLeft)
            {
                // For a 20×10 view this traces (0,10) → (20,0) → (20,10), with the slanted edge
                // running up to the right.
                path.MoveTo(0, Height);
                path.LineTo(Width, 0);
                path.LineTo(Width, Height);
                path.LineTo(0, Height);
            }
            else
            {
                path.MoveTo(0, 0);
                path.LineTo(Width, Height);
                path.LineTo(0, Height);
                path.LineTo(0, 0);
            }
            
            path.Close();
            canvas.DrawPath(path, paint);
        }

    }
}
