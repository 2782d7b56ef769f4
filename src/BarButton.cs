/*
 * Makes bottom bar buttons that share the bar's width equally through zero width and weight 1. An
 * int resource id becomes the label if it is a string resource, else the button gets empty text
 * with that drawable on top.
 */
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace PeldaTro
{
    // A button of the bottom tool bar: a text, or a string or drawable resource.
    public class BarButton : Button
    {
        public BarButton(Context context, string text) : base(context)
        {
            Text = text;
            LayoutParameters = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.MatchParent, 1);
        }

        public BarButton(Context context, int resId) : this(context, IsString(resId) ? context.GetString(resId) : "")
        {
            if (!IsString(resId))
                SetCompoundDrawablesWithIntrinsicBounds(0, resId, 0, 0);
        }

        static bool IsString(int resId)
        {
            // Reflects over the generated Resource.String constants; an id matching none of them
            // is treated as a drawable.
            return typeof(Resource.String).GetFields().Any(f => (int)f.GetValue(null) == resId);
        }
    }
}
