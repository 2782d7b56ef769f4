/*
 * Builds one list row that pairs a contact view with a right-aligned checkbox. Both are bound to a
 * CheckableObject, and the checkbox and the object's IsChecked flag follow each other in both
 * directions. The constructor lays out and wires the row, and Update rebinds an existing row to
 * another object and contact so the row can be reused.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using GarneMex;

namespace PeldaTro.CustomViews.Implementations
{
    public class CheckBoxCell : RelativeLayout
    {
        /// <summary>
        /// Currently bound item. The CheckedChange handler reads this field, so after Update a
        /// toggle writes into the new item.
        /// </summary>
        CheckableObject _checkO;

        SimpleContactView dataView;
        CheckBox checkButton;

        public CheckBoxCell(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }
        public CheckBoxCell(Context context, CheckableObject checkO) : base(context)
        {
            _checkO = checkO;

            // Params
            this.LayoutParameters = new ListView.LayoutParams( -1, (int)(context.Resources.DisplayMetrics.Density * 50 ));
            this.SetBackgroundColor(Color.ParseColor("#EEEEEE"));
            // The 1 dp bottom padding leaves a strip of the row's own background visible below the
            // white children.
            this.SetPadding(0, 0, 0, (int)(this.Resources.DisplayMetrics.Density * 1));

            //Views
            checkButton = new CheckBox(context);
            checkButton.Checked = _checkO.IsChecked;
            checkButton.SetBackgroundColor(Color.White);
            checkButton.Id = Resource.Id.popup_checkbox;
            var p1 = new RelativeLayout.LayoutParams(-2, -1);
            checkButton.SetPadding(0, 0, (int)(this.Resources.DisplayMetrics.Density * 10), 0);
            p1.AddRule(LayoutRules.AlignParentRight);
            checkButton.LayoutParameters = p1;
            checkButton.CheckedChange += (s, e) =>
            {
                _checkO.IsChecked = checkButton.Checked;
            };

            var p2 = new RelativeLayout.LayoutParams(-1, -1);
            // LeftOf needs the checkbox Id, which is assigned above, so the contact view fills
            // whatever width the checkbox leaves.
            p2.AddRule(LayoutRules.LeftOf, checkButton.Id);
            // The contact view gets an empty value when Type is set and the item's Id otherwise;
            // Update applies the same rule.
            dataView = new SimpleContactView( context, (GarneMex.Contacts.Contact)checkO.Link, (!string.IsNullOrEmpty(checkO.Type) ? "" : checkO.Id));
            dataView.SetBackgroundColor(Color.White);
            dataView.LayoutParameters = p2;
            dataView.Click += (s, e) =>
            {
                // Tapping the contact area flips the checkbox, which fires CheckedChange and so
                // updates the bound item.
                checkButton.Checked = !checkButton.Checked;
            };


            this.AddView(dataView);
            this.AddView(checkButton);
        }
        public void Update(CheckableObject checkO)
        {
            // The item is replaced before Checked is set, so the CheckedChange raised by the next
            // line writes into the new item rather than the old one.
            _checkO = checkO;
            checkButton.Checked = _checkO.IsChecked;
            // Unhook the old contact before swapping it so it stops refreshing this reused view;
            // the new contact is hooked below.
            dataView.contact.InvalidateEvent -= dataView.Update;
            GarneMex.Contacts.Contact contact = (GarneMex.Contacts.Contact)checkO.Link;
            dataView.contact = contact;
            dataView.Value = !string.IsNullOrEmpty(checkO.Type) ? "" : checkO.Id;
            contact.InvalidateEvent += dataView.Update;
            dataView.Invalidate();
        }
    }
}
