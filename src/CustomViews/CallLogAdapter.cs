/*
 * Feeds an Android list view with one mixed sequence of string section headers and CallLog
 * entries, drawing headers as StringHeader views and call logs as CallLogCell views. Each mutator
 * edits the shared list while holding a lock on it, then calls NotifyDataSetChanged so the list
 * view redraws. GetItemViewType splits rows into two kinds, so the list view only hands back a
 * recycled view of the kind the row needs.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.App;
using GarneMex.Calls;
using PeldaTro.CustomViews.Implementations;
namespace PeldaTro.CustomViews
{
	public class CallLogAdapter : BaseAdapter<object>
	{

		Activity context;
		/// <summary>
		/// The constructor replaces this initial list with the caller's list, so the adapter and
		/// the caller share one list.
		/// </summary>
		List<object> items = new List<object>();

		public CallLogAdapter(Activity context, List<object> items
		)
			: base()
		{

			this.context = context;
			this.items = items;
		}
		public List<object> Items { get { return items; } }
        public void AddItem(object obj)
        {

			lock (items)
			{
				items.Add(obj);
			}
			NotifyDataSetChanged();
        }
		public void AddItem(object obj, int index)
		{
			// A call log inserted at a header's position moves one step down so it lands just
			// below that header. Example: with items ["Today", logA], AddItem(logB, 0) inserts at
			// 1 and gives ["Today", logB, logA]. The exact-type checks ignore subclasses.
			if (index < items.Count && items[index].GetType() == typeof(string) && obj.GetType() == typeof(CallLog))
			{
				++index;
			}
            lock (items)
			{
				items.Insert(index, obj);
			}
			NotifyDataSetChanged();
		}
		public void RemoveItem(object obj)
		{
			lock (items)
			{
				items.Remove(obj);
			}
			NotifyDataSetChanged();
		}
		public void ClearItems()
		{
			lock (items)
			{
				items.Clear();
			}
			NotifyDataSetChanged();
		}
		public override int GetItemViewType(int position)
		{
			// Only an exact CallLog is type 1; anything else, strings included, is type 0 and is
			// drawn as a header.
			if (items[position].GetType() == typeof(CallLog))
			{
				return 1;
			}

			return 0;
		
		}
		public override int ViewTypeCount
		{
			get
			{
				return 2;
			}
		}
		public override long GetItemId(int position)
		{
			return position;
		}
		public override Java.Lang.Object GetItem(int position)
		{
			// Always null; row data is read through the indexer instead.
			return null;
		}
		public override object this[int position]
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
            View view = null;
			if(GetItemViewType(position) == 1)
			{
				CallLog m = items[position] as CallLog;

				CallLogCell call;
				// A recycled view comes from a type-1 row, so the cast to CallLogCell holds, and
				// Update refills it instead of building a new cell.
				if (convertView == null)
					call = new CallLogCell(context, m);
				else {
					call = (CallLogCell)convertView;
					call.Update(m);
				}

				view = call;
			}
			else {
				string str = items[position] as string;
				StringHeader header = convertView as StringHeader;
				if (header == null)
				{
					header = new StringHeader(context, str);
				}
				else {
					header.Text = str;
				}

				view = header;
			}
            
			return view;
		}

	}
}
