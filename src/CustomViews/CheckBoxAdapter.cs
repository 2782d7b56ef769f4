/*
 * Backs an Android list with an in-memory list of CheckableObject items, each shown through a
 * CheckBoxCell row. Every method that changes the list calls NotifyDataSetChanged afterwards so
 * the attached list view redraws. GetView builds a new cell when there is no recycled view;
 * otherwise it reuses the recycled one and calls Update with the item at that position.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using PeldaTro.CustomViews.Implementations;

namespace PeldaTro.CustomViews
{
	public class CheckBoxAdapter : BaseAdapter<CheckableObject> {
		List<CheckableObject> items = null;
		Activity context;

		public CheckBoxAdapter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) {
			items = new List<CheckableObject>();
		}

		public CheckBoxAdapter(Activity context) {
			this.context = context;
			items = new List<CheckableObject>();
		}

		/// <summary>
		/// Keeps a reference to the caller's list rather than a copy, so the caller and this
		/// adapter share one list.
		/// </summary>
		public CheckBoxAdapter(Activity context, List<CheckableObject> items) {
			this.context = context;
			this.items = items;
		}

		public void AddItem(CheckableObject o) {
			items.Add(o);
			NotifyDataSetChanged();
		}

		public void AddItem(CheckableObject o, int index) {
			items.Insert(index, o);
			NotifyDataSetChanged();
		}

		public void RemoveItem(CheckableObject item) {
			items.Remove(item);
			NotifyDataSetChanged();
		}

		public void ClearItems() {
			items.Clear();
			NotifyDataSetChanged();
		}

		/// <summary>
		/// Returns a new list each time, holding the items whose IsChecked is true, in list order;
		/// it is empty when none are checked.
		/// </summary>
		public List<CheckableObject> GetCheckedObjects() {
			List<CheckableObject> temp = new List<CheckableObject>();
			foreach (CheckableObject co in items) {
				if (co.IsChecked) {
					temp.Add(co);
				}
			}
			return temp;
		}
		
		/// <summary>
		/// The id is just the position, so an item's id changes when items are inserted or removed
		/// before it.
		/// </summary>
		public override long GetItemId(int position) {
			return position;
		}

		public override Java.Lang.Object GetItem(int position) {
			return null;
		}

		public override CheckableObject this[int position] {
			get {
				return items[position];
			}
		}
		
		public override int Count {
			get {
				return this.items.Count;
			}
		}

		public override View GetView(int position, View convertView, ViewGroup parent) {
			CheckableObject item = items[position];
			CheckBoxCell row;

			if (convertView == null) {
				row = new CheckBoxCell(context, item);
			} else {
				// Assumes any recycled view handed back is a CheckBoxCell made by this adapter;
				// the cast throws otherwise.
				row = (CheckBoxCell)convertView;
				row.Update(item);
			}

			return row;
		}
	}
}
