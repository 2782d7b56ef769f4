/*
 * Builds a collapsible list: a header view sits above a vertical container of item views that
 * starts hidden, and each click on the header toggles that container between Gone and Visible.
 * Callers build the header, pass it to the list's constructor, then fill or empty the container
 * through AddDropDownItem and ClearDropDownItems. The same code also defines custom-drawn rows: a
 * button that paints its own background and repaints whenever its pressed state changes, and a
 * toggle button whose layout height grows by a set amount while checked. Sizes are given in dp and
 * multiplied by the display density to get pixels.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Text;
using Android.Util;
using solvelor;
using Android.Graphics.Drawables;
using Xamarin.Contacts;

namespace PeldaTro.CustomViews
{
    public sealed class DropDownListView : LinearLayout
    {
        /// <summary>
        /// Holds the item views apart from the header, so hiding it collapses only the items and
        /// the header stays on screen.
        /// </summary>
        LinearLayout dropdownitems;
        public DropDownListViewHeader Header;
        /// <summary>
        /// Runtime wrapping constructor: it does no setup, so Header and the item container stay
        /// unassigned after it.
        /// </summary>
        public DropDownListView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        /// <summary>
        /// The header is added before the container, so in the vertical layout the items appear
        /// beneath the header.
        /// </summary>
        public DropDownListView(Context context, DropDownListViewHeader header) : base(context)
        {
            this.Orientation = Android.Widget.Orientation.Vertical;

            this.Header = header;
            this.AddView(header);

            this.dropdownitems = new LinearLayout(context);
            this.dropdownitems.Orientation = Android.Widget.Orientation.Vertical;
            // Gone rather than Invisible, so the collapsed container takes no space in the layout.
            this.dropdownitems.Visibility = ViewStates.Gone;
            this.AddView(this.dropdownitems);
            // Each click flips the container: Visible becomes Gone, and any other state, including
            // the initial Gone, becomes Visible.
            header.Click += (sender, e) => this.dropdownitems.Visibility = this.dropdownitems.Visibility == ViewStates.Visible ? ViewStates.Gone : ViewStates.Visible;
        }

        public void AddDropDownItem(View view)
        {
            this.dropdownitems.AddView(view);
        }

        public void ClearDropDownItems()
        {
            this.dropdownitems.RemoveAllViews();
        }
    }
    public class DropDownListViewButton : Button
    {
        /// <summary>
        /// Fill color used while the button is pressed; assigned in Initialize.
        /// </summary>
        protected Color selectColor;

        protected Paint p = new Paint();

        protected TextPaint boldText = new TextPaint();
        protected TextPaint grayText = new TextPaint();

        public DropDownListViewButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Every context constructor runs Initialize and routes Click into the virtual OnClick with
        /// the constructing context, so subclasses override OnClick instead of subscribing to Click
        /// themselves.
        /// </summary>
        public DropDownListViewButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            this.Initialize();

            //subscribe to the button clicks
            this.Click += (sender, e) => this.OnClick(context);
        }

        public DropDownListViewButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            this.Initialize();

            //subscribe to the button clicks
            this.Click += (sender, e) => this.OnClick(context);
        }

        public DropDownListViewButton(Context context) : base(context)
        {
            this.Initialize();

            //subscribe to the button clicks
            this.Click += (sender, e) => this.OnClick(context);
        }

        private void Initialize()
        {
            // A width of -1 means match parent. The height is 50 dp in pixels: at density 2.0 that
            // is (int)(50 * 2.0) = 100 px.
            AbsListView.LayoutParams lp = new AbsListView.LayoutParams(-1, (int)(50 * this.Context.Resources.DisplayMetrics.Density));
            this.LayoutParameters = lp;
            this.grayText.AntiAlias = true;
            this.boldText.AntiAlias = true;
            this.p.AntiAlias = true;
            this.selectColor = Color.ParseColor("#E7E7E7");
        }

        /// <summary>
        /// The whole view is filled with one rectangle, in the pressed color while Pressed is true
        /// and in white otherwise.
        /// </summary>
        public override void Draw(Canvas canvas)
        {
            //do we have to highlight the background?
            this.p.Color = this.Pressed == true ? this.selectColor : Color.White;
            canvas.DrawRect(new RectF(0, 0, this.Width, this.Height), p);
        }

        public override bool Pressed
        {
            get
            {
                return base.Pressed;
            }

            set
            {
                base.Pressed = value;
                // Invalidate after every change makes Draw run again, so the highlight follows
                // both press and release.
                this.Invalidate();
            }
        }

        /// <summary>
        /// Called when the button is clicked
        /// </summary>
        /// <param name="context"></param>
        public virtual void OnClick(Context context)
        {

        }

    }
    public class DropDownListViewExpandable : ToggleButton
    {
        /// <summary>
        /// Collapsed height in pixels (50 dp times density), set once in Initialize and used as the
        /// base height in the Checked setter.
        /// </summary>
        int size;

        /// <summary>
        /// Extra pixel height while checked. The constructor converts its dp argument with the
        /// density, but a value assigned later through this property is used as given.
        /// </summary>
        public virtual int ExpandedHeight { get; set; }

        protected Paint p = new Paint();

        public DropDownListViewExpandable(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public DropDownListViewExpandable(Context context, int expandedHeight) : base(context)
        {
            this.Initialize(expandedHeight);
        }

        private void Initialize(int expandedHeight)
        {
            // For expandedHeight 100 at density 1.5, ExpandedHeight becomes 150 px and size
            // becomes 75 px.
            this.ExpandedHeight = (int)(expandedHeight * this.Context.Resources.DisplayMetrics.Density);
            this.size = (int)(50 * this.Context.Resources.DisplayMetrics.Density);
            LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(-1, size);
            this.LayoutParameters = lp;
        }

        /// <summary>
        /// Draws a black frame with an inset WhiteSmoke fill over the top ExpandedHeight pixels.
        /// When checked, it also draws a second framed LightGray box from ExpandedHeight down to
        /// the bottom edge.
        /// </summary>
        public override void Draw(Canvas canvas)
        {
            this.p.Color = Color.Black;

            //draw the background
            canvas.DrawRect(new RectF(0, 0, this.Width, ExpandedHeight), p);

            this.p.Color = Color.WhiteSmoke;
            canvas.DrawRect(new RectF(1, 1, this.Width - 1, ExpandedHeight - 1), p);

            //is the button checked, do we have to draw additional stuff?
            if (this.Checked == true)
            {
                this.p.Color = Color.Black;
                canvas.DrawRect(new RectF(0, ExpandedHeight, this.Width, this.Height), p);

                this.p.Color = Color.LightGray;
                canvas.DrawRect(new RectF(1, ExpandedHeight + 1, this.Width - 1, this.Height - 1), p);
            }
        }

        public override bool Checked
        {
            get
            {
                return base.Checked;
            }

            // Checked sets the height to size + ExpandedHeight, for example 75 + 150 = 225 px, and
            // unchecked sets it back to size. Reassigning LayoutParameters makes the parent lay
            // the view out again. The null check skips resizing while no layout params are
            // assigned.
            set
            {
                base.Checked = value;
                if (this.LayoutParameters != null)
                {
                    if (this.Checked == true)
                    {
                        ViewGroup.LayoutParams p = this.LayoutParameters;
                        p.Height = this.size + this.ExpandedHeight;
                        this.LayoutParameters = p;
                    }
                    else
                    {
                        ViewGroup.LayoutParams p = this.LayoutParameters;
                        p.Height = this.size;
                        this.LayoutParameters = p;
                    }
                }
            }
        }
    }
    public class DropDownListViewHeader : LinearLayout
    {
        protected Paint p = new Paint();

        public DropDownListViewHeader(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public DropDownListViewHeader(Context context) : base(context)
        {
            this.Initialize();
        }

        public DropDownListViewHeader(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            this.Initialize();
        }

        private void Initialize()
        {
            // The same 50 dp row height as the button, scaled by the display density.
            AbsListView.LayoutParams lp = new AbsListView.LayoutParams(-1, (int)(50 * this.Context.Resources.DisplayMetrics.Density));
            this.p.AntiAlias = true;
            this.LayoutParameters = lp;
        }

        /// <summary>
        /// Paints a gradient background between a one-dp strip at the top and a one-dp strip at the
        /// bottom, then fills each strip with its own solid color.
        /// </summary>
        public override void Draw(Canvas canvas)
        {

            int x0 = 0;
            int y0 = 0;
            int x1 = 0;
            // The gradient runs from the top down to half the height. Clamp keeps the end color
            // for the lower half.
            int y1 = this.Height / 2;
            Shader shader = new LinearGradient(x0, y0, x1, y1, Color.ParseColor("#E6E6E6"), Color.ParseColor("#D6D6D6"), Shader.TileMode.Clamp);
            p.SetShader(shader);

            //Draw the background
            canvas.DrawRect(new RectF(0, 0 + (1 * this.Context.Resources.DisplayMetrics.Density), this.Width, this.Height - (1 * this.Context.Resources.DisplayMetrics.Density)), p);

            //draw each of the borders
            p.SetShader(null);
            // The shader was cleared just before this line, because a set shader overrides
            // Paint.Color and the strips would otherwise repeat the gradient.
            p.Color = Color.ParseColor("#EFEFEF");
            canvas.DrawRect(new RectF(0, 0, this.Width, 1 * this.Context.Resources.DisplayMetrics.Density), p);
            p.Color = Color.ParseColor("#AAAAAA");
            canvas.DrawRect(new RectF(0, this.Height - (1 * this.Context.Resources.DisplayMetrics.Density), this.Width, this.Height), p);
        }


    }

}
