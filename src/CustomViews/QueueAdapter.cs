/*
 * Shows a list of Queue entries, one QueueCell per row, reusing recycled cells through Update.
 * There are no mutators, so the caller edits the shared list and calls NotifyDataSetChanged
 * itself.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.App;
using GarneMex.Queues;
using PeldaTro.CustomViews.Implementations;
namespace PeldaTro.CustomViews
{
	public class QueueAdapter : BaseAdapter<Queue>
	{
		Activity context;
		List<Queue> items = new List<Queue>();

		public QueueAdapter(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
		{
			
		}

		public QueueAdapter(Activity context, List<Queue> items
		)
			: base()
		{

			this.context = context;
			// The caller's list is kept directly, so edits to it appear after the next redraw.
			this.items = items;
		}

		public override long GetItemId(int position)
		{
			return position;
		}
		public override Java.Lang.Object GetItem(int position)
		{
			return null;
		}
		public override Queue this[int position]
		{
			get { return items[position]; }
		}
		public override int Count
		{
			get { return items.Count; }
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			Queue c = items[position];

			QueueCell cell;
			if (convertView == null)
				cell = new QueueCell(context,c);
			else
			{
				cell = (QueueCell)convertView;
				cell.Update(c);
			}

			return cell;

		}
	}
}
