/*
 * Builds a vertical section for one date in a list. It holds a header showing the date text, a 1
 * dp separator line, and an empty vertical Content layout that callers fill with rows. Date keeps
 * the header string on the group.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using IList = System.Collections.IList;

using GarneMex;
using GarneMex.Calls;

namespace PeldaTro.CustomViews.Implementations
{	
	public class CallLogDateGroup : LinearLayout
	{
		public LinearLayout Content = null;
		public string Date = null;
		
		public CallLogDateGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public CallLogDateGroup(Context context, string date) : base(context)
		{
			Initialize(context, date);
		}
		
		public CallLogDateGroup(Context context, IAttributeSet attrs, string date) : base(context, attrs)
		{
			Initialize(context, date);
		}
		
		private void Initialize(Context context, string date)
		{
			Date = date;
			
			LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			Orientation = Orientation.Vertical;
			
			// Header
			TextView headerView = new TextView(context);
			headerView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			headerView.Text = date;
			headerView.SetTextSize(Android.Util.ComplexUnitType.Sp, 16);
			headerView.SetTextColor(Color.ParseColor("#3380AF"));
			headerView.SetBackgroundResource(Resource.Drawable.whitetogray);
			// 2 dp of padding on every side, e.g. 4 px at density 2.
			int tmpL = (int)(context.Resources.DisplayMetrics.Density * 2);
			headerView.SetPadding(tmpL, tmpL, tmpL, tmpL);
			
			this.AddView(headerView);
			
			
			// Separator
			View separatorView = new View(context);
			// The line height is 1 dp truncated to whole pixels, so at density 0.75 it becomes 0
			// px.
			separatorView.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, (int)(1 * Context.Resources.DisplayMetrics.Density));
			separatorView.SetBackgroundColor(Color.ParseColor("#AAAAAA"));
			this.AddView(separatorView);

			// Container for content
			Content = new LinearLayout(context);
			Content.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
			Content.Orientation = Orientation.Vertical;
			this.AddView(Content);

		}
	}
	
	
}
