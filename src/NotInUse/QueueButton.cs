/*
 * An ImageView that shows the state of one Queue as an icon. SetIcon picks the image: the transfer
 * icon whenever ProgramManager.InTransferMode is set, and otherwise the logged-out, online or
 * paused icon for the queue's status.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using solvelor.PeldaTro;
using GarneMex;
using GarneMex.Queues;

namespace PeldaTro.NotInUse
{
    public class QueueButton : ImageView
    {
        /// <summary>
        /// Assigned by the owner after construction, so SetIcon must be called again afterwards for
        /// the icon to reflect it.
        /// </summary>
        public Queue lQueue;

        public QueueButton(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {

        }

        public QueueButton(Context context) : base(context)
        {
            Initialize();
        }

        public QueueButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public QueueButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {
            SetBackgroundResource(Resource.Drawable.queue_button_background);
            SetImageResource(Resource.Drawable.queue_loggedout);
            // lQueue is still null here, so outside transfer mode the logged-out image set just
            // above remains.
            SetIcon();
        }

        public void SetIcon()
        {
            int bottom = PaddingBottom;
            int left = PaddingLeft;
            int right = PaddingRight;
            int top = PaddingTop;

            if (ProgramManager.InTransferMode == null)
            {
                SetPadding(left, top, right, bottom);

                // Without a queue the current image is left as it is.
                if (lQueue == null)
                {
                    return;
                }

                // A status other than the three handled below leaves the previous image in place.
                QueueStatus status = lQueue.GetQueueStatus();
                if (status == QueueStatus.Offline)
                {
                    SetImageResource(Resource.Drawable.queue_loggedout);
                }
                if (status == QueueStatus.Online)
                {
                    SetImageResource(Resource.Drawable.queue_online);
                }
                if (status == QueueStatus.Paused)
                {
                    SetImageResource(Resource.Drawable.queue_paused);
                }
            }
            else
            {
                SetPadding(left, top, right, bottom);
                SetImageResource(Resource.Drawable.queue_transfer);
            }
        }
    }
}
