/*
 * Lists CallbackCase entries, optionally framed by a header view at the top and a footer view at
 * the bottom. Each case is kept twice: in an ordered list that sets row positions, and in a map
 * keyed by Id that blocks duplicate inserts and finds cases for removal, so the two must change
 * together. When a header is set, every adapter position is shifted by one, and any position
 * outside the case range maps to the header or footer, which share view type 1.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.App;

using GarneMex.Callback;
using PeldaTro.CustomViews.Implementations;

namespace PeldaTro.CustomViews
{
	public class CallbackAdapter : BaseAdapter<object>
	{

		View header;
		View footer;
		Activity context;
		List<CallbackCase> items = new List<CallbackCase>();
		Dictionary<string, CallbackCase> itemsMap = new Dictionary<string, CallbackCase>();

		public CallbackAdapter(Activity context)
			: base()
		{

			this.context = context;
		}
		public void AddItem(CallbackCase c)
		{
			items.Add(c);
			// This overload does not check for a repeated Id first, and Dictionary.Add throws when
			// the key already exists.
			itemsMap.Add(c.Id, c);
			NotifyDataSetChanged();
		}
		public void AddItem(CallbackCase c, int index)
		{
			// A case whose Id is already present is ignored without a redraw.
			if (itemsMap.ContainsKey(c.Id))
				return;
			items.Insert(index, c);
			itemsMap.Add(c.Id, c);
			NotifyDataSetChanged();
		}
		public void RemoveItem(string id)
		{
			CallbackCase c = null;
			// An unknown id changes nothing and triggers no redraw.
			if (itemsMap.TryGetValue(id, out c))
			{
				items.Remove(c);
				itemsMap.Remove(id);
				NotifyDataSetChanged();
			}
		}
		public void ClearItems()
		{
			items.Clear();
			itemsMap.Clear();
			NotifyDataSetChanged();
		}
		public void SetHeader(View view)
		{
			header = view;
			NotifyDataSetChanged();
		}
		public void SetFooter(View view)
		{
			footer = view;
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
			get { return getObject(position); }
		}
		private int getListPos(int position)
		{
			if (header != null)
			{
				// With a header, position 0 is the header's row, so case rows start at 1; adapter
				// position 3 is items[2].
				return position - 1;               
			}
            return position;
        }
        private object getObject(int position)
		{
			int pos = getListPos(position);

			// A negative list position means the header row, and one at or past the end means the
			// footer row. Example: header, footer and 2 cases give Count 4, with position 0 the
			// header, 1 and 2 the cases, and 3 the footer.
			if (pos < 0)
			{
				return header;
            }
			else if (pos >= items.Count)
			{
				return footer;
			}
			else {
				return items[pos];
			}
		}
		public override int Count
		{
			get
			{
				// One row per case, plus one each for a header and a footer that are set.
				int c = items.Count;
				if (header != null)
				{
					++c;               
				}
                if (footer != null)
                {
                    ++c;
                }
				return c;
			}
		}

		public override int GetItemViewType(int position)
		{
			var _position = getListPos(position);
			// Header and footer rows share type 1, so a recycled case cell is never handed to
			// them.
			if (_position < 0 || _position >= items.Count)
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
			if (GetItemViewType(position) == 0)
			{
				CallbackCase c = (CallbackCase)getObject(position);

				if (convertView == null)
					view = new CallbackCaseCell(context, c);
				else {
					view = convertView;
					((CallbackCaseCell)view).Update(c, this);
				}
			}
			else {

				// Non-case rows are picked by position: 0 returns the header field and any other
				// returns the footer field. Neither uses convertView.
				if (position == 0)
					view = header;
				else {
					view = footer;
				}
				view.Invalidate();
			}

			return view;

		}
	}
}
