/*
 * Builds a 50dp list row for a phone contact: a white PhoneContactView to the left of a
 * right-aligned info button, on a gray background whose 1dp bottom padding acts as a separator.
 * The info button opens the contact card popup for the contact the row currently holds. Update
 * rebinds the row, moving the data view's InvalidateEvent subscription from the previous contact
 * to the new one before redrawing.
 */
using System;

using Android.Content;
using Android.Graphics;

using Android.Widget;
using GarneMex.Contacts;
using static GarneMex.ProgramManager;

namespace PeldaTro.CustomViews.Implementations {
    public class PhoneContactCell : RelativeLayout
    {
        private PhoneContact _contact;
        private PhoneContactView dataView;
        private InfoButton infoButton;

        public PhoneContactCell(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public PhoneContactCell(Context context, PhoneContact contact) : base(context)
        {
            _contact = contact;
            LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 50));
            SetBackgroundColor(Color.ParseColor("#EEEEEE"));
            SetPadding(0, 0, 0, (int)(Resources.DisplayMetrics.Density * 1));

            infoButton = new InfoButton(context);
            // The LeftOf rule below targets this fixed Id, so the contact view ends at the button.
            infoButton.Id = 2131165523;
            RelativeLayout.LayoutParams infolayoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.WrapContent, RelativeLayout.LayoutParams.MatchParent);
            infolayoutParams.AddRule(LayoutRules.AlignParentRight);
            infoButton.LayoutParameters = infolayoutParams;
            RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent, RelativeLayout.LayoutParams.MatchParent);
            layoutParams.AddRule(LayoutRules.LeftOf, infoButton.Id);
            dataView = new PhoneContactView(context, _contact);
            
            dataView.SetBackgroundColor(Color.White);
            dataView.LayoutParameters = layoutParams;

            infoButton.Click += (s, e) => {
                if (contact != null)
                    PageExtensions.SetContactCardPopup(_contact);
               
               

            };

            AddView(dataView);
            AddView(infoButton);
        }
        public void Update(PhoneContact contact)
        {
            _contact = contact;
            
            // Detaches from the old contact first, so its later changes no longer repaint this
            // recycled row.
            dataView.PContact.InvalidateEvent -= dataView.Update;
            dataView.PContact = contact;

            // Subscribes on the new contact, so the contact passed in must be non-null.
            contact.InvalidateEvent += dataView.Update;
            dataView.Invalidate();
        }
    }
}
