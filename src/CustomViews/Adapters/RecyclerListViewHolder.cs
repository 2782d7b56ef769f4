/*
 * Holds one row view and the element last bound to it. Bind runs the shared bindBehavior on that
 * view, and a click reports the stored element.
 */
using System;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace PeldaTro.CustomViews.Adapters
{
    public class RecyclerListViewHolder<T> : RecyclerView.ViewHolder
    {
        public T element;
        View itemView;
        Action<View, T> bindBehavior;

        public RecyclerListViewHolder(View itemView, Action<T> listener, Action<View, T> bindBehavior) : base(itemView)
        {
            this.itemView = itemView;
            this.bindBehavior = bindBehavior;
            // The lambda reads element when the click happens, so it reports the latest bound
            // item.
            itemView.Click += (sender, e) => listener(element);
        }

        public virtual void Bind(T element)
        {
            bindBehavior(itemView, element);
        }
    }
}
