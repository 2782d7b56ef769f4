/*
 * A call button: each constructor that takes a Context sets a fixed background and then picks the
 * icon through SetIcon. SetIcon can be called again later to refresh the icon, which depends only
 * on whether ProgramManager.InTransferMode is set.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;

using PeldaTro.CustomViews;
using GarneMex;

namespace PeldaTro.NotInUse
{
    public class CallButton : ImageView
    {
        public string numberToCall = null;

        /// <summary>
        /// Used when the runtime wraps an existing Java object; Initialize is not called here, so
        /// neither background nor icon is applied.
        /// </summary>
        public CallButton (IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) {}

        public CallButton(Context context) :
            base(context)
        {
            Initialize();
        }

        public CallButton(Context context, IAttributeSet attrs) :
            base(context, attrs)
        {
            Initialize();
        }

        public CallButton(Context context, IAttributeSet attrs, int defStyle) :
            base(context, attrs, defStyle)
        {
            Initialize();
        }

        private void Initialize()
        {
            SetBackgroundResource (Resource.Drawable.init_call_button);
            SetIcon();
        }

        /// <summary>
        /// Shows the transfer icon when InTransferMode is non-null and the call icon when it is
        /// null. In both branches the current padding is read first and set back unchanged before
        /// the image changes.
        /// </summary>
        public void SetIcon()
        {
            int bottom, top, left, right;

            bottom = PaddingBottom;
            left = PaddingLeft;
            right = PaddingRight;
            top = PaddingTop;

            if (ProgramManager.InTransferMode == null)
            {
                SetPadding(left, top, right, bottom);
                SetImageResource(Resource.Drawable.init_call_icon);
            }
            else
            {
                SetPadding(left, top, right, bottom);
                SetImageResource(Resource.Drawable.init_transfer_icon);
            }
        }
    }
}
