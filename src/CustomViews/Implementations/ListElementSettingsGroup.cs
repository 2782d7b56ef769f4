/*
 * Builds one row of the contact-group settings list: the group name above a strip of buttons that
 * show or hide the group and move its priority down or up. Each button sends a request through
 * ProgramManager.WebService with a completion handler on the settings page; the row does not
 * change its own state. A 1 dp gray line is painted along its bottom.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;

using GarneMex;
using GarneMex.Calls;
using GarneMex.Contacts;

namespace PeldaTro.CustomViews.Implementations
{
	public class ListElementSettingsGroup : LinearLayout
	{
		private Paint p;
		public Group Group = null;

		public ListElementSettingsGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public ListElementSettingsGroup(Context context, Group group) : base(context)
		{
			Initialize(context, group);
		}

		public ListElementSettingsGroup(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Initialize(context, null);
		}


		private void Initialize(Context context, Group group)
		{
            // A LinearLayout skips OnDraw by default, so without this the bottom line would never
            // be painted.
            this.SetWillNotDraw(false);

			Group = group;

			Orientation = Orientation.Vertical;

			SetBackgroundColor(Color.White);
			LayoutParameters = new LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent, 1);

			// The group name
			TextView nameView = new TextView(context);
			nameView.Text = group.Name;
			nameView.SetTextColor(Color.Black);
            float tmp = 5f * Context.Resources.DisplayMetrics.Density;
            int margin = (int)tmp;
			LinearLayout.LayoutParams tparams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent, 1);
            // The name is indented 10 dp on the left, with 5 dp above and below.
            tparams.SetMargins(margin * 2, margin, 0, margin);
			nameView.LayoutParameters = tparams;
			this.AddView(nameView);


			// The group settings
			LinearLayout settingsLine = new LinearLayout(context);
			settingsLine.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
			settingsLine.Orientation = Orientation.Horizontal;
			// All buttons share this instance with weight 1, so the visible buttons split the
			// strip's width equally, each with a 1 dp margin.
			LinearLayout.LayoutParams bparams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent, 1);
            tmp = 1f * Context.Resources.DisplayMetrics.Density;
            margin = (int)tmp;
            bparams.SetMargins(margin, margin, margin, margin);
			
			

			Color textColor = Color.Gray;

			// Visibility
			Button visibilityButton = new Button(context);
			// The label shows the action, not the state: hide for a visible group, show for a
			// hidden one.
			visibilityButton.SetText(group.Visible ? Resource.String.hide : Resource.String.show);
            
			visibilityButton.SetTextColor(textColor);
			
			visibilityButton.LayoutParameters = bparams;
			visibilityButton.SetBackgroundResource(Resource.Drawable.whitetogray);
			// Sends the opposite of the visibility the group had when the row was built.
			visibilityButton.Click += (sender, e) => { ProgramManager.WebService.Beginset_group_visible(group.ID, !group.Visible, ProgramManager.PageSettings.set_group_visibleCompleted, null); };

			settingsLine.AddView(visibilityButton);


			// Priority down
			Button downButton = new Button(context);
			downButton.SetBackgroundResource(Resource.Drawable.whitetogray);
			downButton.SetText(Resource.String.arrowdown);
			downButton.SetTextColor(textColor);
			
			downButton.LayoutParameters = bparams;
			// The new priority is one below the current one, sent as a string.
			downButton.Click += (sender, e) => { ProgramManager.WebService.Beginset_group_priority(group.ID, (group.Priority - 1).ToString(), ProgramManager.PageSettings.set_group_priorityCompleted, null); };
			
			// Down is hidden at priority 1 or below, up at or above VisibleGroupCount, and both
			// are hidden for a hidden group. E.g. with 3 visible groups, priority 1 shows only up,
			// 3 shows only down, and 2 shows both.
			if (group.Priority <= 1 || !group.Visible)
				downButton.Visibility = ViewStates.Gone;

			settingsLine.AddView(downButton);


			// Priority up
			Button upButton = new Button(context);
			upButton.SetBackgroundResource(Resource.Drawable.whitetogray);
			upButton.SetText(Resource.String.arrowup);
			upButton.SetTextColor(textColor);
			
			upButton.LayoutParameters = bparams;
			upButton.Click += (sender, e) => { ProgramManager.WebService.Beginset_group_priority(group.ID, (group.Priority + 1).ToString(), ProgramManager.PageSettings.set_group_priorityCompleted, null); };
			
			if (group.Priority >= ProgramManager.ContactHandler.VisibleGroupCount || !group.Visible)
				upButton.Visibility = ViewStates.Gone;

			settingsLine.AddView(upButton);
			
			
			this.AddView(settingsLine);

			p = new Paint();
		}
		
		/// <summary>
		/// This runs after the background is drawn, so the gray line covers the bottom 1 dp of the
		/// white row.
		/// </summary>
		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);
			
			p.Color = Color.Gray;
			
			canvas.DrawRect(new RectF(0, this.Height - (1 * Context.Resources.DisplayMetrics.Density), this.Width, this.Height), p);
		}
	}
}
