/*
 * Draws one device profile as a clickable list entry: the profile name in bold, cut to 90% of the
 * width, and a dot near the right edge. The dot is blue when this profile is the active one and
 * pale gray otherwise. A tap selects the profile through PageDevices, and a long press opens
 * editing, which only custom profiles allow. The view subscribes to the profile's InvalidateEvent,
 * repaints when it fires, and removes the subscription on Dispose.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using PeldaTro.Pages;
using GarneMex;
using GarneMex.Devices;
using static GarneMex.ProgramManager;

namespace PeldaTro.CustomViews.Implementations {
    public sealed class DeviceProfileView : DropDownListViewButton {

        public DeviceProfile _deviceP;

        public DeviceProfileView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public DeviceProfileView(Context context) : base(context) {
        }
        public DeviceProfileView(Context context, DeviceProfile dev) : base(context) {
            _deviceP = dev;
            Initialize(context);
            _deviceP.InvalidateEvent += Update;
        }

        private void Initialize(Context context) {
            // The view is 65dp tall. Text sizes below are also multiplied by density, because
            // Paint sizes are in pixels.
            AbsListView.LayoutParams layoutParams = new AbsListView.LayoutParams(AbsListView.LayoutParams.MatchParent, (int)(65 * Context.Resources.DisplayMetrics.Density));
            this.LayoutParameters = layoutParams;
            boldText.TextSize = 16 * Context.Resources.DisplayMetrics.Density;
            boldText.FakeBoldText = true;
            boldText.Color = Color.ParseColor("#3A3A3A");
            grayText.TextSize = 14 * Context.Resources.DisplayMetrics.Density;
            this.LongClickable = true;
            LongClick += (s, e) => {
                openActionSheet(context);
            };

        }

        public override void Draw(Canvas canvas) {
            base.Draw(canvas);
            if (_deviceP != null) {
                // Ellipsize can return null; in that case the full name is drawn instead.
                canvas.DrawText(TextUtils.Ellipsize(_deviceP.Name, boldText, Width * 0.9f, TextUtils.TruncateAt.End) ?? _deviceP.Name, 11 * Context.Resources.DisplayMetrics.Density, 30 * Context.Resources.DisplayMetrics.Density, boldText);
                // grayText is reused as the fill paint for the active-profile dot, so its color is
                // set on every draw.
                if (ProgramManager.DeviceHandler.ActiveProfile == _deviceP.Id) {
                    grayText.Color = Color.ParseColor("#3fa9f5");
                }
                else { grayText.Color = Color.ParseColor("#E7E7E7"); }
                canvas.DrawCircle(Width - 26 * Context.Resources.DisplayMetrics.Density, Height / 2f, 5 * Context.Resources.DisplayMetrics.Density, grayText);


            }
            else
                Console.WriteLine("WARNING: Missing device profile object in DeviceView");
        }

        public override void OnClick(Context context) {
            PageDevices.SetDeviceProfile(_deviceP);
        }

        public void Update(EventArgs args) {
            // PostInvalidate can be called from any thread, unlike Invalidate.
            PostInvalidate();
        }

        private void openActionSheet(Context context) {
            
            // Only an exact DeviceCustomProfile can be edited. Any other type, including
            // subclasses, gets a dialog saying global profiles can't be changed.
            if (_deviceP.GetType() != typeof(DeviceCustomProfile)) {
                AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(context, 16974123));
                builder.SetNegativeButton(2131427329, delegate { });
                builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("you_cant_change_global_profile"));
                builder.Show();



            }
            else {

                // Casts the shared devices page to MyPageDevices to open the profile editor. The
                // cast throws if the page is any other type.
                MyPageDevices pageDevices = (MyPageDevices)ProgramManager.PageDevices;
                pageDevices.ChangeProfileView(_deviceP);
            }
            
            
        }
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if(_deviceP!=null)
                _deviceP.InvalidateEvent -= Update;
        }
    }
}
