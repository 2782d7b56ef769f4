using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace PeldaTro
{
    // Tabs (icon and title) over a content area; one tab's content is shown at a time.
    public class wx3TabView : LinearLayout
    {
        /// <summary>
        /// Both dictionaries share their keys: AddTab fills them together, and OpenTab reads
        /// Content for every key of Tabs.
        /// </summary>
        public Dictionary<string, LinearLayout> Tabs = new Dictionary<string, LinearLayout>();
        public Dictionary<string, LinearLayout> Content = new Dictionary<string, LinearLayout>();
        public string CurrentTabId { get; private set; }

        private LinearLayout tabBar;
        private LinearLayout contentHolder;

        public wx3TabView(Context context) : base(context)
        {
            Orientation = Orientation.Vertical;
            tabBar = new LinearLayout(context);
            contentHolder = new LinearLayout(context);
            AddView(tabBar, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
            AddView(contentHolder, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }

        public void AddTab(string id, int iconResId, string title)
        {
            LinearLayout tab = new LinearLayout(Context);
            tab.Orientation = Orientation.Vertical;
            tab.SetGravity(GravityFlags.Center);
            ImageView icon = new ImageView(Context);
            icon.SetImageResource(iconResId);
            TextView text = new TextView(Context);
            text.Text = title;
            text.Gravity = GravityFlags.Center;
            tab.AddView(icon);
            tab.AddView(text);
            tab.Click += (sender, e) => OpenTab(id);
            // Width 0 with weight 1 shares the bar equally among the tabs.
            tabBar.AddView(tab, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1));

            LinearLayout content = new LinearLayout(Context);
            content.Orientation = Orientation.Vertical;
            contentHolder.AddView(content, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));

            // Adding an existing id again replaces its dictionary entries, but the earlier views
            // stay in the bar and in the content holder.
            Tabs[id] = tab;
            Content[id] = content;
            // The first tab added opens itself, so once any tab exists one content is shown; later
            // tabs start hidden.
            if (CurrentTabId == null)
                OpenTab(id);
            else
                content.Visibility = ViewStates.Gone;
        }

        public void OpenTab(string id)
        {
            // An unknown id hides all content and highlights no tab.
            CurrentTabId = id;
            foreach (var tab in Tabs)
            {
                tab.Value.SetBackgroundColor(tab.Key == id ? Color.LightGray : Color.White);
                Content[tab.Key].Visibility = tab.Key == id ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        /// <summary>
        /// Only the tab button is shown or hidden; its content and CurrentTabId are untouched, so
        /// hiding the open tab leaves its content visible.
        /// </summary>
        public void ShowTab(string id)
        {
            Tabs[id].Visibility = ViewStates.Visible;
        }

        public void HideTab(string id)
        {
            Tabs[id].Visibility = ViewStates.Gone;
        }
    }
}
