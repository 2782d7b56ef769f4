/*
 * Feeds a list view with one mixed sequence of Message objects and string section headers, drawing
 * messages as MessageCell views and headers as StringHeader views. The public items list is edited
 * through mutators that each call NotifyDataSetChanged. Direct edits to items need that call as
 * well. GetItemViewType splits rows into two kinds, so a recycled view is only reused for a row of
 * the same kind.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.App;

using GarneMex.Messages;
using PeldaTro.CustomViews.Implementations;
namespace PeldaTro.CustomViews
{

	public class MessageAdapter : BaseAdapter<object>
	{

		Activity context;
		public List<object> items = new List<object>();

		public MessageAdapter(Activity context)
			: base()
		{

			this.context = context;
		}
		public void AddItem(object o)
		{
			items.Add(o);
			NotifyDataSetChanged();
		}
		public void AddItem(object o, int index)
		{
			items.Insert(index, o);
			NotifyDataSetChanged();
		}
		public void RemoveItem(object item)
		{
			items.Remove(item);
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
		public override int GetItemViewType(int position)
		{
			// Only an exact Message is type 1; every other object is type 0 and is drawn as a
			// header.
			if (items[position].GetType() == typeof(Message))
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
			if (GetItemViewType(position) == 1)
			{
				Message m = items[position] as Message;

				// Recycled views come from type-1 rows, so the cast to MessageCell holds; Update
				// is given the adapter along with the message.
				if (convertView == null)
					view = new MessageCell(context, m);
				else {
					view = convertView;
					((MessageCell)view).Update(m, this);
				}
			}
			else {
				// Type-0 rows are read with as string, so a non-string object reaches the header
				// as null text.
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
