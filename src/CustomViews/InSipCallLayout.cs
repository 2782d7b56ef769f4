/*
 * Shows one softphone call as a tappable blue row. Its inner details view draws the other party
 * and the call duration, or a transfer caption when this call is the one being transferred. The
 * outer layout listens to the call's InvalidateEvent only while attached to a window. On each
 * event it goes through ProgramManager.MainHandler to refresh the background and ask the details
 * view to redraw. Both classes find the WebCall matching the SoftphoneCall and compare it with
 * ProgramManager.InTransferMode, so the yellow background and the transfer text switch together.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using GarneMex;
using GarneMex.Calls;
using GarneMex.SoftphoneManager;
using GarneMex.Contacts;
using static Android.Provider.ContactsContract.CommonDataKinds;
using Android.Media;

namespace PeldaTro.CustomViews
{
    public class InSipCallLayout : LinearLayout
    {
        public SoftphoneCall Call;
        InSipCallLayoutDetails details;
        Color bgColor;

        public bool IsFocusedCallLayout = false;

        public InSipCallLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public InSipCallLayout(Context context, SoftphoneCall call) : base(context)
        {
            this.Call = call;
            Init(context);
        }

        void Init(Context context)
        {
            bgColor = Color.ParseColor("#3FA9F5");
            SetBackgroundColor(bgColor);

            details = new InSipCallLayoutDetails(context, Call);

            this.Orientation = Orientation.Vertical;
            LinearLayout.LayoutParams lp = new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

            LinearLayout l = new LinearLayout(context);
            l.LayoutParameters = lp;
            l.AddView(details);
            this.AddView(l);

            // The lambda reads the Call field when tapped, clears transfer mode, then opens the
            // popup for this row's call.
            this.Click += (sender, args) =>
            {
                ProgramManager.CallHandler.SetTransferMode(null);
                ProgramManager.SoftphoneHandler.SetCallPopup(Call);
            };
        }

        /// <summary>
        /// Subscribing on attach and unsubscribing on detach pairs every add with a removal, so a
        /// detached row stops getting updates and the call's event no longer holds it.
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            Call.InvalidateEvent += OnInvalidateEvent;
        }

        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            Call.InvalidateEvent -= OnInvalidateEvent;
        }

        /// <summary>
        /// Does nothing when Call is null; otherwise it uses the yellow transfer drawable for the
        /// call in transfer mode, or restores the blue color.
        /// </summary>
        public void SetBackground()
        {
            if (Call != null)
            {
                WebCall wc = ProgramManager.SoftphoneHandler.GetWebCallBasedOnSoftphoneCall(Call);
                if (wc != null && wc == ProgramManager.InTransferMode)
                {
                    SetBackgroundResource(Resource.Drawable.bgTransferCallYellow);
                }
                else
                {
                    SetBackgroundColor(this.bgColor);
                }
            }
        }

        /// <summary>
        /// View changes are made inside the delegate given to ProgramManager.MainHandler.Run rather
        /// than directly in the handler.
        /// </summary>
        void OnInvalidateEvent(EventArgs args)
        {
            ProgramManager.MainHandler.Run(delegate ()
            {
                SetBackground();
                // Schedules a redraw, which makes Draw in the details view re-read the duration
                // and transfer state.
                this.details.PostInvalidate();
            });
        }
    }

    public class InSipCallLayoutDetails : Android.Views.View
    {
        public SoftphoneCall Call;
        string title = "";
        string value = "";
        public Paint p;

        public InSipCallLayoutDetails(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {

        }

        public InSipCallLayoutDetails(Context context, SoftphoneCall call) : base(context)
        {
            this.Call = call;
            p = new Paint();
            p.AntiAlias = true;
            p.Color = Color.White;

            // Fixed 50-dp height with weight 1 inside its parent row.
            Android.Widget.LinearLayout.LayoutParams layoutParams = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent, (int)(50 * base.Context.Resources.DisplayMetrics.Density), 1.0f);
            this.LayoutParameters = layoutParams;
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            // Text size is set on every draw: 15 dp, e.g. 30 px at density 2.
            p.TextSize = 15 * base.Context.Resources.DisplayMetrics.Density;

            WebCall webCall = ProgramManager.SoftphoneHandler.GetWebCallBasedOnSoftphoneCall(Call);
            // Title and value are recomputed on each draw, so the text follows transfer mode and
            // the running duration without any stored state.
            if (webCall != null && webCall == ProgramManager.InTransferMode)
            {
                title = this.Context.GetString(Resource.String.call_transfering_call_to);
                value = Call.GetOtherPartRepresentation();
            }
            else
            {
                title = Call.GetOtherPartRepresentation();
                value = Call.Duration;
            }

            p.FakeBoldText = false;
            // The value is right-aligned: x is the width minus the measured text width minus a
            // 15-dp margin, e.g. width 400, text 60, density 2 gives 400 - 60 - 30 = 310.
            canvas.DrawText(value, this.Width - p.MeasureText(value) - 15 * base.Context.Resources.DisplayMetrics.Density, 30 * base.Context.Resources.DisplayMetrics.Density, p);

            // Bold is turned on only after the value is drawn, so only the title is bold; the next
            // draw turns it off again before drawing the value.
            p.FakeBoldText = true;
            canvas.DrawText(title, 15 * base.Context.Resources.DisplayMetrics.Density, 30 * base.Context.Resources.DisplayMetrics.Density, p);

        }
    }
}
