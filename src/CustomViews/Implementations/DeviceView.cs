/*
 * Renders one device as a list entry and hosts its settings menu. Draw paints the display name, a
 * red, yellow or green status icon, the device type, a translated connection status and any delay.
 * The last three are laid left to right on one line by measuring the earlier strings. Status
 * bitmaps are decoded once into a static cache shared by all instances. Tapping opens a dialog
 * that either explains the active profile can't be changed or lists receive-call and delay
 * choices; each choice is saved into the active profile through PageDevices.SaveDeviceProfile. The
 * view repaints when the device raises InvalidateEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using GarneMex;
using GarneMex.Callback;
using GarneMex.Devices;
using static GarneMex.ProgramManager;

namespace PeldaTro.CustomViews.Implementations {
    public sealed class DeviceView : DropDownListViewButton {
        /// <summary>
        /// Static cache of three status icons keyed "red", "yellow" and "green". The first instance
        /// to initialize fills it and every later instance reuses it, so the icon size comes from
        /// that first instance's density.
        /// </summary>
        public static Dictionary<string,Bitmap> StatusDic = new Dictionary<string, Bitmap>();

        public Device _device;

        public DeviceView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public DeviceView(Context context) : base(context) {
        }
        public DeviceView(Context context, Device dev) : base(context) {
            Initialize();
            _device = dev;
            _device.InvalidateEvent += Update;
        }
        private void Initialize() {
            int imageSize = (int)(Context.Resources.DisplayMetrics.Density * 30);
            // Filled only when empty, so the decode and scale run once for the whole app domain
            // unless the dictionary is cleared.
            if (StatusDic.Count == 0) {
                
                StatusDic.Add("red", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, 2131099776), imageSize, imageSize, true));
                StatusDic.Add("yellow", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, 2131099774), imageSize, imageSize, true));
                StatusDic.Add("green", Bitmap.CreateScaledBitmap(BitmapFactory.DecodeResource(Resources, 2131099915), imageSize, imageSize, true));
               
            }
            
            
            AbsListView.LayoutParams layoutParams = new AbsListView.LayoutParams(AbsListView.LayoutParams.MatchParent, (int)(65 * Context.Resources.DisplayMetrics.Density));
            this.LayoutParameters = layoutParams;
            boldText.TextSize = 16 * Context.Resources.DisplayMetrics.Density;
            boldText.FakeBoldText = true;
            boldText.Color = Color.ParseColor("#3A3A3A");
            grayText.TextSize = 14 * Context.Resources.DisplayMetrics.Density;
            
        }

        public override void Draw(Canvas canvas) {
            base.Draw(canvas);
            if (_device != null) {
                // The name's baseline sits at 21dp; the second line's baseline is at 39dp.
                canvas.DrawText(TextUtils.Ellipsize(_device.GetNameToDisplay(), boldText, Width*0.9f ,TextUtils.TruncateAt.End) ?? _device.GetNameToDisplay(), 11 * Context.Resources.DisplayMetrics.Density, 21 * Context.Resources.DisplayMetrics.Density, boldText);

                Bitmap statusIcon;
                // Red when a device whose type is not "me" (case-insensitive) reports a status
                // other than "ok", or when ReceiveCalls is not 1. Yellow when it receives calls
                // with a positive delay; green otherwise. Example: Type "desk", status "OK",
                // ReceiveCalls 1 and Delay 5 give yellow.
                if ((_device.Type.ToLower()!="me" && _device.ConnectionStatus.ToLower() != "ok")||_device.ReceiveCalls!=1) {
                    statusIcon = StatusDic["red"];
                }else if (_device.Delay > 0) {
                    statusIcon = StatusDic["yellow"];
                }
                else {
                    statusIcon = StatusDic["green"];
                }
                // The icon is drawn 11dp in from the right edge and centered vertically.
                canvas.DrawBitmap(statusIcon,(Width-statusIcon.Width)-11 * Context.Resources.DisplayMetrics.Density, (Height/2)-statusIcon.Height/2f, p);

                grayText.Color = Color.ParseColor("#6A6A6A");
                // Type "me" is shown as the localized "mobile" string; other types are drawn as
                // they are.
                string type = _device.TypeInProfiles == "me" ? ProgramManager.MainHandler.GetStringByKeyName("mobile") : _device.TypeInProfiles;
                canvas.DrawText(type, 11 * Context.Resources.DisplayMetrics.Density, 39 * Context.Resources.DisplayMetrics.Density, grayText);

                // A null or empty status is treated as "OK". The status value itself is used as
                // the lookup key, so the translated text is shown.
                string status = ProgramManager.MainHandler.GetStringByKeyName(string.IsNullOrEmpty(_device.ConnectionStatus) ? "OK" : _device.ConnectionStatus);
                // The color is chosen from the translated text, so green appears only when that
                // text reads "ok" in any letter case.
                grayText.Color = status.ToLower() == "ok" ? Color.Rgb(79, 198, 02) : Color.Rgb(196, 58, 05);
                
                // Status starts 5dp after the type text: 16dp minus the 11dp margin. At density 2
                // with a type 80px wide, it starts at 32 + 80 = 112px.
                canvas.DrawText(status, 16 * Context.Resources.DisplayMetrics.Density + grayText.MeasureText(type), 39 * Context.Resources.DisplayMetrics.Density, grayText);


                if (_device.Delay > 0) {
                    string delay = ProgramManager.MainHandler.GetStringByKeyName("delay") + " " + _device.Delay.ToString();
                    grayText.Color = Color.Rgb(255, 206, 0);
                    // The delay text follows the status with another 5dp gap, at 21dp plus both
                    // measured widths. All three strings share grayText's text size, so the widths
                    // line up.
                    canvas.DrawText(delay, 21 * Context.Resources.DisplayMetrics.Density + grayText.MeasureText(type) + grayText.MeasureText(status), 39 * Context.Resources.DisplayMetrics.Density, grayText);

                }
                p.Color = Color.White;
            }
            else
                Console.WriteLine("WARNING: Missing device object in DeviceView");
        }

        public override void OnClick(Context context) {
            //ShowDeviceMenu
            openActionSheet(context);

        }
        
        public void Update(EventArgs args) {
            PostInvalidate();
        }

        private void openActionSheet(Context context) {

            AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(context, 16974123));
            builder.SetNegativeButton(2131427328, delegate { });
            // If the active profile id is not in the map, the dialog shows only a "profile
            // missing" title and the negative button.
            if (!ProgramManager.DeviceHandler.DeviceProfilesMap.ContainsKey(ProgramManager.DeviceHandler.ActiveProfile)) {
                builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("profile_missing"));
                builder.Show();

            }
            else {
                // A non-custom active profile can't be edited here. Its single item offers to
                // create a new profile instead.
                if (ProgramManager.DeviceHandler.DeviceProfilesMap[ProgramManager.DeviceHandler.ActiveProfile].GetType() != typeof(DeviceCustomProfile)) {
                    string[] btn = new string[] { ProgramManager.MainHandler.GetStringByKeyName("new_profile") };
                    builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("you_cant_change_global_profile"));
                    builder.SetItems(btn, (sender, e) => {
                        // The tapped item is matched by its label text rather than by its
                        // position.
                        if (e.Which < btn.Length && btn[e.Which] == ProgramManager.MainHandler.GetStringByKeyName("new_profile")) {
                            PageDevices.ShowNewProfileInput(true);
                        }

                    });
                    builder.Show();



                }
                else {
                    // Copy of the device's current settings. The chosen item edits this copy,
                    // which is then saved into the active profile under the device's id.
                    DeviceCustomSetting tmpDevSetting = new DeviceCustomSetting(_device.Id,_device.Type,_device.Delay,_device.ReceiveCalls);
                    List<string> btns = new List<string>();

                    // The first item toggles: it offers to stop calls when ReceiveCalls is 1, and
                    // to receive them otherwise.
                    if (_device.ReceiveCalls == 1) {
                        btns.Add(ProgramManager.MainHandler.GetStringByKeyName("do_not_receive_calls"));
                    }
                    else {
                        btns.Add(ProgramManager.MainHandler.GetStringByKeyName("receive_calls"));
                    }
                    btns.Add(ProgramManager.MainHandler.GetStringByKeyName("no_delay"));
                    btns.Add(ProgramManager.MainHandler.GetStringByKeyName("delay_5"));
                    btns.Add(ProgramManager.MainHandler.GetStringByKeyName("delay_10"));
                    btns.Add(ProgramManager.MainHandler.GetStringByKeyName("delay_20"));
                    builder.SetItems(btns.ToArray(), (sender, e) => {
                       if (e.Which < btns.Count) {
                            if (btns[e.Which] == ProgramManager.MainHandler.GetStringByKeyName("do_not_receive_calls")) {
                                tmpDevSetting.ReceiveCalls = 0;
                                PageDevices.SaveDeviceProfile(ProgramManager.DeviceHandler.ActiveProfile, tmpDevSetting);
                            }
                            else if (btns[e.Which] == ProgramManager.MainHandler.GetStringByKeyName("receive_calls")) {
                                tmpDevSetting.ReceiveCalls = 1;
                                PageDevices.SaveDeviceProfile(ProgramManager.DeviceHandler.ActiveProfile, tmpDevSetting);
                            }
                            else if (btns[e.Which] == ProgramManager.MainHandler.GetStringByKeyName("no_delay")) {
                                // Every delay option also turns call receiving on. For example,
                                // "delay_10" saves ReceiveCalls 1 and Delay 10.
                                tmpDevSetting.ReceiveCalls = 1;
                                tmpDevSetting.Delay = 0;
                                PageDevices.SaveDeviceProfile(ProgramManager.DeviceHandler.ActiveProfile, tmpDevSetting);
                            }
                            else if (btns[e.Which] == ProgramManager.MainHandler.GetStringByKeyName("delay_5")) {
                                tmpDevSetting.ReceiveCalls = 1;
                                tmpDevSetting.Delay = 5;
                                PageDevices.SaveDeviceProfile(ProgramManager.DeviceHandler.ActiveProfile, tmpDevSetting);
                            }
                            else if (btns[e.Which] == ProgramManager.MainHandler.GetStringByKeyName("delay_10")) {
                                tmpDevSetting.ReceiveCalls = 1;
                                tmpDevSetting.Delay = 10;
                                PageDevices.SaveDeviceProfile(ProgramManager.DeviceHandler.ActiveProfile, tmpDevSetting);
                            }
                            else if (btns[e.Which] == ProgramManager.MainHandler.GetStringByKeyName("delay_20")) {
                                tmpDevSetting.ReceiveCalls = 1;
                                tmpDevSetting.Delay = 20;
                                PageDevices.SaveDeviceProfile(ProgramManager.DeviceHandler.ActiveProfile, tmpDevSetting);
                            }
                        }
                    });
                    builder.Show();

                }
            }
        }
    }
}
