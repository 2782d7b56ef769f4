/*
 * Lists every contact of an address book, ordered by last name, as a column of text rows inside a
 * scroll view. A tap on a row stores that contact's first phone number in SelectedNumber, for the
 * owner to read.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Linq;
using Xamarin.Contacts;

namespace PeldaTro.CustomViews
{
    /// <summary>
    /// Shows your phonebook.
    /// </summary>
    public class PhonebookView : ScrollView
    {
        public string SelectedNumber;
        private LinearLayout phonebookList;
        public PhonebookView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {

        }
        public PhonebookView(Context context, Xamarin.Contacts.AddressBook book) : base(context)
        {
            phonebookList = new LinearLayout(context);
            phonebookList.Orientation = Orientation.Vertical;

            // Each click closure captures its own contact. A contact with no phones leaves
            // SelectedNumber unchanged when tapped.
            foreach(var c in book.OrderBy(c => c.LastName))
            {
                TextView tv = new TextView(context);
                tv.Text = c.FirstName + " " + c.LastName;
                tv.Click += (sender, e) =>
                {
                    if(c.Phones.Count() > 0)
                    {
                        this.SelectedNumber = c.Phones.ElementAt(0).Number;
                    }
                };

                phonebookList.AddView(tv);
            }

            // A ScrollView takes a single direct child, so every row goes into the one inner
            // LinearLayout.
            this.AddView(phonebookList);
        }
    }
}
