/*
 * List cell for a conversation that wraps a white ConversationView in a 50 dp row. Update rebinds
 * a reused cell to another conversation: it moves the InvalidateEvent subscriptions from the old
 * conversation and contact to the new ones and then refreshes the view.
 */
using Android.Content;
using Android.Hardware;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;

namespace PeldaTro.CustomViews.Implementations
{
    public class ConversationCell : RelativeLayout
    {
        private GarneMex.Messages.Conversation _conversation;

        private ConversationView dataView;

        public ConversationCell(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public ConversationCell(Context context, GarneMex.Messages.Conversation c) : base(context)
        {
            _conversation = c;            
            this.LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 50));
            this.SetBackgroundColor(Android.Graphics.Color.ParseColor("#EEEEEE"));
            // A 1 dp bottom padding lets the gray background show under the white child as a
            // separator line.
            this.SetPadding(0,0,0, (int)(this.Resources.DisplayMetrics.Density*1));
            dataView = new ConversationView(context, _conversation);
            
            dataView.SetBackgroundColor(Android.Graphics.Color.White);
            this.AddView(dataView);
        }

        public void Update(GarneMex.Messages.Conversation c, BaseAdapter adapter)
        {
            _conversation = c;

            // The old handler is removed before the reference is replaced, or the old conversation
            // would keep refreshing this reused cell.
            dataView.lConversation.InvalidateEvent -= dataView.Update;
            dataView.lConversation = _conversation;

            if (dataView.lContact != null)
                dataView.lContact.InvalidateEvent -= dataView.Update;

            // Only non-SMS conversations look up a contact, under the key "extension_" plus
            // OtherPart. A failed lookup leaves lContact null and adds no handler.
            if (!c.IsSms)
                {
                if (GarneMex.ProgramManager.ContactHandler.UserContactsMap.TryGetValue("extension_" + c.OtherPart, out dataView.lContact))
                   dataView.lContact.InvalidateEvent += dataView.Update;
                }
            else
                dataView.lContact = null;
            _conversation.InvalidateEvent += dataView.Update;

            dataView.Update(null);
        }
    }
}
