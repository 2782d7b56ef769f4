/*
 * Shows a list of PhoneContact entries, one PhoneContactCell per row. The adapter shares the
 * caller's list. Each mutator edits it and calls NotifyDataSetChanged so the list view redraws.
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
    public class PhoneContactAdapter : BaseAdapter<PhoneContact>
    {
        Activity context;
        List<PhoneContact> items = new List<PhoneContact>();

        /// <summary>
        /// Used when the runtime wraps an existing Java object; context stays null and the list
        /// stays empty.
        /// </summary>
        public PhoneContactAdapter(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {

        }

        public PhoneContactAdapter(Activity context, List<PhoneContact> items
        )
			: base()
        {

            this.context = context;
            // Replaces the initializer, so the caller's later edits to the list also show up here
            // after a redraw.
            this.items = items;
        }
        public void AddItem(PhoneContact c)
        {
            items.Add(c);
            this.NotifyDataSetChanged();
        }
        public void AddItem(PhoneContact c, int index)
        {
            items.Insert(index,c);
            this.NotifyDataSetChanged();
        }
        public void RemoveItem(PhoneContact c)
        {
            items.Remove(c);
            this.NotifyDataSetChanged();
        }
        public void ClearItems()
        {
            items.Clear();
            this.NotifyDataSetChanged();
        }


        public override long GetItemId(int position)
        {
            return position;
        }
        public override Java.Lang.Object GetItem(int position)
        {
            // Always null; the indexer gives the PhoneContact for a position.
            return null;
        }
        public override PhoneContact this[int position]
        {
            get { return items[position]; }
        }
        public override int Count
        {
            get { return items.Count; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            PhoneContact c = items[position];

            PhoneContactCell cell;
            // With a single view type, a recycled view is always a PhoneContactCell and is
            // refilled through Update.
            if (convertView == null)
                cell = new PhoneContactCell(context,c);
            else
            {
                cell = (PhoneContactCell)convertView;
                cell.Update(c);
            }
           
            return cell;
           
        }
	}
}
