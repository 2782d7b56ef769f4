using Android.Content;
using Android.Widget;

namespace PeldaTro
{
    // A text button of the top bar, left or right of the title.
    public class TopBarButton : Button
    {
        /// <summary>
        /// Only the label is set; no click handler or styling is applied here.
        /// </summary>
        public TopBarButton(Context context, string text) : base(context)
        {
            Text = text;
        }
    }
}
