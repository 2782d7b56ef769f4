/*
 * Builds a 50dp list row for a contact: a white ContactView beside a right-aligned info button,
 * over a gray background whose 1dp bottom padding forms a separator. Both constructors go through
 * Initalize, which passes a ContactContext on to the ContactView; the default is contacts. Tapping
 * the info button opens a contact card popup for the row's current contact. Update rebinds a
 * recycled row to another contact.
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
using GarneMex.Contacts;
using static GarneMex.ProgramManager;

namespace PeldaTro.CustomViews.Implementations {
    public class ContactCell : RelativeLayout {
        private Contact _contact;
        private ContactView dataView;
        private InfoButton infoButton;

        public ContactCell(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) {
        }

        public ContactCell(Context context,Contact contact) : base(context) {
            Initalize(context, contact, ContactView.ContactContext.contacts);
            
        }

        public ContactCell(Context context, Contact contact,ContactView.ContactContext cc):base(context) {
            Initalize(context, contact,cc);
        }

        /// <summary>
        /// Creates and adds the two child views, so it is meant to run once per cell.
        /// </summary>
        public void Initalize(Context context,Contact contact,ContactView.ContactContext cc = ContactView.ContactContext.contacts) {
            _contact = contact;
            LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 50));
            SetBackgroundColor(Color.ParseColor("#EEEEEE"));
            SetPadding(0, 0, 0, (int)(Resources.DisplayMetrics.Density * 1));
            infoButton = new InfoButton(context);
            // The LeftOf rule below refers to this fixed Id, so the data view stops at the
            // button's left edge.
            infoButton.Id = 2131165523;
            RelativeLayout.LayoutParams infolayoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.WrapContent, RelativeLayout.LayoutParams.MatchParent);
            infolayoutParams.AddRule(LayoutRules.AlignParentRight);
            infoButton.LayoutParameters = infolayoutParams;
            RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent);
            layoutParams.AddRule(LayoutRules.LeftOf,infoButton.Id);
            dataView = new ContactView(context, _contact,cc);
            dataView.SetBackgroundColor(Color.White);
            dataView.LayoutParameters = layoutParams;
            infoButton.Click += (s, e) => {
                
                
                // Reads _contact at click time, so the popup follows contacts set later by Update.
                PageExtensions.SetContactCardPopup(_contact);

            };
            AddView(dataView);
            AddView(infoButton);
        }
        public void Update(Contact contact) {
            _contact = contact;
            // Moves the InvalidateEvent subscription from the old contact to the new one. After
            // this, only the shown contact's changes redraw the view.
            dataView.contact.InvalidateEvent -= dataView.Update;
            dataView.contact = contact;
            dataView.contact.InvalidateEvent += dataView.Update;

            dataView.Invalidate();
        }
    }

}
