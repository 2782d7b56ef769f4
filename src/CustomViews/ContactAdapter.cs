/*
 * Shows a list of Contact entries, one ContactCell per row. The adapter holds the caller's list in
 * the public items field. Each mutator edits that list and then calls NotifyDataSetChanged so the
 * attached list view redraws. Edits made directly to items need the same call before they appear.
 * Row positions double as item ids.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.App;
using GarneMex.Contacts;
using PeldaTro.CustomViews.Implementations;
namespace PeldaTro.CustomViews
{
    public class ContactAdapter : BaseAdapter<Contact>
    {

        Activity context;
        public List<Contact> items = new List<Contact>();
        
        public ContactAdapter(Activity context, List<Contact> items
        )
			: base()
        {

            this.context = context;
            // The caller's list replaces the initializer, so the caller's later edits to it also
            // show up here after a redraw.
            this.items = items;
        }
        public void AddItem(Contact c)
        {
            items.Add(c);
            NotifyDataSetChanged();
        }
        public void AddItem(Contact c, int index)
        {
            items.Insert(index, c);
            NotifyDataSetChanged();
        }
        public void RemoveItem(Contact c)
        {
            items.Remove(c);
            NotifyDataSetChanged();
        }
        public void ClearItems()
        {
            items.Clear();
            NotifyDataSetChanged();
        }

        public override long GetItemId(int position)
        {
            return position;
        }
        public override Java.Lang.Object GetItem(int position)
        {
            // Always null; the indexer gives the Contact for a position.
            return null;
        }
        public override Contact this[int position]
        {
            get { return items[position]; }
        }
        public override int Count
        {
            get { return items.Count; }
        }

        public override void NotifyDataSetChanged()
        {
            base.NotifyDataSetChanged();
        }
        public override void NotifyDataSetInvalidated()
        {
            base.NotifyDataSetInvalidated();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            Contact c = items[position];

            ContactCell cell;
            // There is a single view type, so a recycled view is always a ContactCell and is
            // refilled through Update instead of being rebuilt.
            if (convertView == null)
                cell = new ContactCell(context, c);
            else
            {
                cell = (ContactCell)convertView;
                cell.Update(c);
            }

            return cell;

        }
	}
}
