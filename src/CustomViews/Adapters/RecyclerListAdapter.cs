/*
 * Shows a List<T> in a RecyclerView using one layout for every row. OnCreateViewHolder inflates
 * Layout and gives each holder this adapter's OnClick and the caller's bindBehavior.
 * OnBindViewHolder stores the row's element on the holder and runs bindBehavior, so a tapped row
 * raises ItemClick with the element it currently shows.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace PeldaTro.CustomViews.Adapters
{
    public class RecyclerListAdapter<T> : RecyclerView.Adapter
    {
        /// <summary>
        /// The list is kept by reference, not copied, and ItemCount reads its Count on every call.
        /// </summary>
        public List<T> itemList;
        public event EventHandler<T> ItemClick;

        public Action<View, T> bindBehavior;
        public int Layout;

        public RecyclerListAdapter(List<T> itemList, int layout, Action<View, T> bindBehavior)
        {
            this.itemList = itemList;
            Layout = layout;

            this.bindBehavior = bindBehavior;
        }

        public override int ItemCount
        {
            get { return itemList.Count; }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.From(parent.Context).
                Inflate(Layout, parent, false);
            // Handing over OnClick routes every row's clicks through this adapter's ItemClick
            // event.
            return new RecyclerListViewHolder<T>(itemView, OnClick, bindBehavior);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder genericHolder, int position)
        {
            var holder = genericHolder as RecyclerListViewHolder<T>;
            // The click handler reads holder.element when the row is tapped, so setting it here
            // keeps a recycled holder reporting its current row.
            holder.element = itemList[position];
            holder.Bind(itemList[position]);
        }

        void OnClick(T element)
        {
            // With no subscribers, clicks are dropped.
            if (ItemClick != null) ItemClick(this, element);
        }
    }
}
