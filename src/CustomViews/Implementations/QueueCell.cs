/*
 * Builds a 50dp list row for a queue: a white QueueView fills the space left of a right-aligned
 * info button over a gray background, whose 1dp bottom padding shows as a separator. The info
 * button opens the queue popup for the queue currently held in _queue. Update swaps in another
 * queue for a recycled row, moving the redraw subscription and invalidating the view.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using static GarneMex.ProgramManager;
using GarneMex.Queues;

namespace PeldaTro.CustomViews.Implementations {
    public class QueueCell : RelativeLayout {
        private Queue _queue;
        private QueueView dataView;
        private InfoButton infoButton;

        public QueueCell(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) {
        }

        public QueueCell(Context context, Queue queue) : base(context) {
            _queue = queue;
            LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 50));
            SetBackgroundColor(Color.ParseColor("#EEEEEE"));
            SetPadding(0, 0, 0, (int)(Resources.DisplayMetrics.Density * 1));
            infoButton = new InfoButton(context);
            // The LeftOf rule uses this fixed Id, so the queue view ends where the button starts.
            infoButton.Id = 2131165523;
            RelativeLayout.LayoutParams infolayoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.WrapContent, RelativeLayout.LayoutParams.MatchParent);
            infolayoutParams.AddRule(LayoutRules.AlignParentRight);
            infoButton.LayoutParameters = infolayoutParams;
            RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent);
            layoutParams.AddRule(LayoutRules.LeftOf, infoButton.Id);
            dataView = new QueueView(context, _queue);
            
            dataView.SetBackgroundColor(Color.White);
            dataView.LayoutParameters = layoutParams;
            infoButton.Click += (s, e) => {
                
                
                // Reads the field at click time, so a row rebound by Update opens its new queue.
                PageQueues.SetQueuePopup(_queue);

            };
            AddView(dataView);
            AddView(infoButton);
        }
        public void Update(Queue queue) {
            _queue = queue;
            // The old queue is unsubscribed before replacement. Without this, changes to that
            // queue would keep repainting this view.
            dataView.queue.InvalidateEvent -= dataView.Update;
            dataView.queue = queue;

            queue.InvalidateEvent += dataView.Update;
            dataView.Invalidate();
        }
    }
}
