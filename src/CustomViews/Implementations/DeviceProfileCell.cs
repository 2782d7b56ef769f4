/*
 * Wraps a DeviceProfileView in a 50dp list row. The light-gray background shows only through the
 * 1dp bottom padding, which gives a separator under the white profile view. The cell keeps no
 * reference to the profile and has no way to rebind it.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using GarneMex.Devices;
using static GarneMex.ProgramManager;

namespace PeldaTro.CustomViews.Implementations {
    public class DeviceProfileCell : RelativeLayout {

        public DeviceProfileCell(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) {
        }

        public DeviceProfileCell(Context context, DeviceProfile dev) : base(context) {
            LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent, (int)(context.Resources.DisplayMetrics.Density * 50));
            SetBackgroundColor(Color.ParseColor("#EEEEEE"));
            SetPadding(0, 0, 0, (int)(Resources.DisplayMetrics.Density * 1));

            // LayoutParams resolves to RelativeLayout's type, since this class derives from it.
            // The child fills the cell apart from the padding.
            LayoutParams layoutParams = new LayoutParams((LayoutParams.MatchParent), LayoutParams.MatchParent);
            DeviceProfileView deviceView = new DeviceProfileView(context, dev);
            deviceView.SetBackgroundColor(Color.White);
            
            deviceView.LayoutParameters = layoutParams;
            AddView(deviceView);
        }
    }
}
