using Android.Content;
using Android.Views;
using Android.Widget;

namespace PeldaTro
{
    // The info button at the right end of a list row.
    public class InfoButton : TextView
    {
        public InfoButton(Context context) : base(context)
        {
            Text = "i";
            Gravity = GravityFlags.Center;
            int padding = (int)(15 * Resources.DisplayMetrics.Density);
            SetPadding(padding, 0, padding, 0);
        }
    }
}
