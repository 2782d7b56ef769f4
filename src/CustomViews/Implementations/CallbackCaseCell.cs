/*
 * Builds a list row for a callback case: a white CallbackCaseView fills the space left of a
 * right-aligned info button, over a light-gray background whose 1dp bottom padding shows as a
 * divider line. The row is 50dp tall, or one and a half times that when the case has comments.
 * Update lets a recycled row take a new case: it resizes the row if needed, moves the data view's
 * invalidation subscription to the new case, and redraws.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using GarneMex;
using GarneMex.Callback;
using static GarneMex.ProgramManager;


namespace PeldaTro.CustomViews.Implementations {
    public class CallbackCaseCell : RelativeLayout {
        private CallbackCase _callback;
        private CallbackCaseView dataView;
        private InfoButton infoButton;
        private int height;

        public CallbackCaseCell(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) {
        }

        public CallbackCaseCell(Context context,CallbackCase c) : base(context) {
            // Base row height in pixels is 50dp scaled by screen density. At density 2 this is
            // 100, and the taller row is 100 + 100/2 = 150.
            height = (int)(context.Resources.DisplayMetrics.Density * 50);
            _callback = c;
            if (c.Comments.Count > 0) {
                LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent, (height + height/2));
            }
            else {
                LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent, height);
            }
            
            SetBackgroundColor(Color.ParseColor("#EEEEEE"));
            SetPadding(0, 0, 0, (int)(Resources.DisplayMetrics.Density * 1));
            infoButton = new InfoButton(context);
            // The fixed Id lets the data view's LeftOf rule below refer to this button.
            infoButton.Id = 2131165523;
            RelativeLayout.LayoutParams infolayoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.WrapContent, RelativeLayout.LayoutParams.MatchParent);
            infolayoutParams.AddRule(LayoutRules.AlignParentRight);
            infoButton.LayoutParameters = infolayoutParams;

            RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent);
            layoutParams.AddRule(LayoutRules.LeftOf, infoButton.Id);
            dataView = new CallbackCaseView(context, _callback);
           
            dataView.SetBackgroundColor(Color.White);
            dataView.LayoutParameters = layoutParams;
            
            infoButton.Click += (s, e) => {
                
                 // Reads the field rather than the constructor argument, so after Update the popup
                 // shows the case the row now holds.
                 PageCallback.SetCallbackCasePopup(_callback);
                    
                
            };

            AddView(dataView);
            AddView(infoButton);
        }
        public void Update(CallbackCase c,BaseAdapter adapter) {
            // Resizes only when the comment state changed, comparing against the two heights set
            // in the constructor. Notifying the adapter makes the list re-measure the row.
            if (LayoutParameters.Height == height && c.Comments.Count > 0) {
                LayoutParameters.Height = (height + height / 2);
                adapter.NotifyDataSetChanged();
            }
            else if (LayoutParameters.Height == (height + height / 2) && c.Comments.Count == 0) {
                LayoutParameters.Height = height;
                adapter.NotifyDataSetChanged();
            }
            RequestLayout();
            _callback = c;
            // Unsubscribes from the old case before the swap, so that case's later changes no
            // longer redraw a row that now shows another case.
            dataView.lCallbackCase.InvalidateEvent -= dataView.Update;
            dataView.lCallbackCase = _callback;
            _callback.InvalidateEvent += dataView.Update;
            // Redraws at once for the new case; null is passed as the event args.
            dataView.Update(null);
        }
    }
}
