/*
 * Shows one callback category as a white card with two rows: the description and a membership
 * checkbox on top, and the open case and agent counts below. The constructor stores the category,
 * subscribes Update to its InvalidateEvent and builds the child views. Update reads the category's
 * current values inside ProgramManager.MainHandler.Run, and Dispose removes the subscription.
 */
using System;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Graphics;
using GarneMex;
using GarneMex.Callback;
using Android.Database.Sqlite;
using Android.Content.Res;
using Android.Text;
using Android.Content.PM;
using GarneMex.Pages;

namespace PeldaTro.CustomViews.Implementations
{
    public sealed class CallbackCategoryView : LinearLayout
    {
        public CallbackCategory lCallbackCategory;
        public TextView Title, AgentCount, CaseCount;
        public CheckBox IsMember;

        public CallbackCategoryView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public CallbackCategoryView(Context context) : base(context) { }

        public CallbackCategoryView(Context context, CallbackCategory cat) : base(context)
        {
            this.lCallbackCategory = cat;
            cat.InvalidateEvent += Update;
            
            Initialize(context);
        }

        void Initialize(Context context)
        {
            // Fixed 80 dp row with a half-dp bottom margin; at density 2 that is 160 px and 1 px.
            var l = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)(80 * this.Context.Resources.DisplayMetrics.Density));
            l.BottomMargin = (int)(context.Resources.DisplayMetrics.Density * 0.5);
            this.LayoutParameters = l;
            this.SetBackgroundColor(Color.White);
            this.Orientation = Android.Widget.Orientation.Vertical;

            int space = (int)(context.Resources.DisplayMetrics.Density * 15);
            int spaceVertical = (int)(context.Resources.DisplayMetrics.Density * 10);
            this.SetPadding(space, spaceVertical, space, spaceVertical);

            // Both inner rows share one params object with weight 1, so they split the card's
            // height evenly.
            LinearLayout.LayoutParams linearLayoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
            linearLayoutParams.Weight = 1.0f;
            LinearLayout firstLayout = new LinearLayout(context);
            firstLayout.Orientation = Android.Widget.Orientation.Horizontal;
            firstLayout.LayoutParameters = linearLayoutParams;
            LinearLayout secondLayout = new LinearLayout(context);
            secondLayout.Orientation = Android.Widget.Orientation.Horizontal;
            secondLayout.LayoutParameters = linearLayoutParams;
            this.AddView(firstLayout);
            this.AddView(secondLayout);

            Title = new TextView(context);
            AgentCount = new TextView(context);
            CaseCount = new TextView(context);
            IsMember = new CheckBox(context);

            Title.SetTextColor(Color.DarkGray);
            Title.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
            AgentCount.SetTextColor(Color.Gray);
            CaseCount.SetTextColor(Color.Gray);

            // The three text views share these params with weight 1, so the two counts split the
            // second row equally.
            LinearLayout.LayoutParams ll = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
            ll.Weight = 1f;
            Title.LayoutParameters = ll;
            AgentCount.LayoutParameters = ll;
            CaseCount.LayoutParameters = ll;

            Title.Gravity = GravityFlags.CenterVertical | GravityFlags.Left;
            IsMember.Gravity = GravityFlags.CenterVertical | GravityFlags.Right;
            CaseCount.Gravity = GravityFlags.CenterVertical | GravityFlags.Left;
            AgentCount.Gravity = GravityFlags.CenterVertical | GravityFlags.Right;

            firstLayout.AddView(Title);
            firstLayout.AddView(IsMember);
            secondLayout.AddView(CaseCount);
            secondLayout.AddView(AgentCount);

            // Fills in the texts now that the child views exist. An earlier call would reach null
            // views.
            Update(null);
        }

        public void Update(EventArgs args)
        {
            ProgramManager.MainHandler.Run(() =>
            {
                Title.Text = lCallbackCategory.Description;

                // The singular key is used only for exactly one. Both 0 and 2 use the plural,
                // giving for example "0 " followed by the "_open_cases" text.
                CaseCount.Text = lCallbackCategory.OpenCases.ToString() + " " + ProgramManager.MainHandler.GetStringByKeyName(lCallbackCategory.OpenCases == 1 ? "_open_case" : "_open_cases");
                AgentCount.Text = lCallbackCategory.Members.Count.ToString() + " " + ProgramManager.MainHandler.GetStringByKeyName(lCallbackCategory.Members.Count == 1 ? "_agent" : "_agents");
                // Membership is checked against the current user's extension.
                IsMember.Checked = lCallbackCategory.UserIsMember(ProgramManager.Extension);
            });
        }

        /// <summary>
        /// Detaching the handler stops the category from updating this view after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (lCallbackCategory != null)
                lCallbackCategory.InvalidateEvent -= Update;
        }
    }
}
