/*
 * Builds one fixed-height row of the call log. A CallLogView showing the call fills the space to
 * the left of an InfoButton pinned to the right edge, and tapping the button opens the call-log
 * popup for the cell's current CallLog. Update lets the same cell show another log by swapping the
 * log and redrawing.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Java.Lang;
using IList = System.Collections.IList;

using solvelor.PeldaTro;
using GarneMex;
using GarneMex.Calls;

namespace PeldaTro.CustomViews.Implementations
{
	public class CallLogCell : RelativeLayout
	{
		private CallLog _callLog = null;
		private CallLogView dataView = null;
		private InfoButton infoButton = null;
		
		public CallLogCell(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base (handle, transfer)
		{
		}
		
		public CallLogCell(Context context, CallLog callLog) : base (context)
		{
			_callLog = callLog;
			
			// The row is 50 dp tall in pixels, e.g. 100 px at density 2.
			LayoutParameters = new Android.Widget.AbsListView.LayoutParams(Android.Widget.AbsListView.LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 50));
			SetBackgroundColor(Color.ParseColor("#EEEEEE"));
			// The 1 dp bottom padding leaves a strip of the gray row background below the white
			// data view, and that strip shows as a separator line.
			SetPadding(0, 0, 0, (int)(this.Resources.DisplayMetrics.Density * 1));
			
			infoButton = new InfoButton(context);
			
			
			// The id has to be set before the data view's LeftOf rule refers to it.
			infoButton.Id = Resource.Id.infoButtonView;
			RelativeLayout.LayoutParams infoParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.WrapContent, RelativeLayout.LayoutParams.MatchParent);
			infoParams.AddRule(LayoutRules.AlignParentRight);
			infoButton.LayoutParameters = infoParams;

			
			// DataView
			RelativeLayout.LayoutParams tparams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent);
			tparams.AddRule(LayoutRules.LeftOf, infoButton.Id);
			
			dataView = new CallLogView(context, callLog);
			dataView.SetBackgroundColor(Color.White);
			dataView.LayoutParameters = tparams;

			// The handler reads _callLog when clicked rather than capturing the constructor
			// argument, so after Update the popup shows the new log.
			infoButton.Click += (object s, EventArgs e) =>
			{
				ProgramManager.PageCallLog.SetCalllogPopup(_callLog);
			};

			this.AddView(dataView);
			this.AddView(infoButton);
		}
		
		/// <summary>
		/// Reuses the cell for another log: the click handler and the data view both read the new
		/// log, and Invalidate redraws it.
		/// </summary>
		public void Update(CallLog callLog)
		{
			_callLog = callLog;
			if (dataView != null)
				dataView.callLog = callLog;

			dataView.Invalidate();
		}
	}
}
