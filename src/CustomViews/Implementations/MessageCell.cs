/*
 * List cell for a single message that wraps a white MessageView. Update rebinds a reused cell: it
 * moves the InvalidateEvent subscriptions to the new message and its contact and then refreshes
 * the view.
 */
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using Android.Graphics;
using Android.Text;
using Android.Content.Res;
using PeldaTro.CustomViews;
using GarneMex.Messages;
using static Android.App.TaskStackBuilder;

namespace PeldaTro.CustomViews.Implementations
{
    public class MessageCell : RelativeLayout
    {
        private Message _message;

        private MessageView dataView;

        public MessageCell(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public MessageCell(Context context, Message m) : base(context)
        {
            _message = m;

            dataView = new MessageView(context, _message);

            dataView.SetBackgroundColor(Color.White);
            this.AddView(dataView);
        }

        public void Update(Message m, BaseAdapter adapter)
        {
            _message = m;

            // Old subscriptions are removed first, so the previous message and contact stop
            // refreshing this cell.
            dataView.lMessage.InvalidateEvent -= dataView.Update;
            dataView.lMessage = _message;
            _message.InvalidateEvent += dataView.Update;

            if (dataView.lContact!=null)
            dataView.lContact.InvalidateEvent -= dataView.Update;

            // Outgoing messages use the user's own contact, and incoming non-SMS messages look up
            // "extension_" plus OtherPart. An incoming SMS gets no contact.
            if (!m.IsSms || !m.Incoming)
                {
                if (m.Incoming)
                    GarneMex.ProgramManager.ContactHandler.UserContactsMap.TryGetValue("extension_"+m.OtherPart, out dataView.lContact);
                else
                    dataView.lContact = GarneMex.ProgramManager.ContactHandler.MyContact;

                if (dataView.lContact!=null)
                    dataView.lContact.InvalidateEvent += dataView.Update;
                }
            else
                dataView.lContact = null;

            dataView.Update(null);
        }
    }
}
