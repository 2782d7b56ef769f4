/*
 * Listens for phone-state broadcasts and turns them into CallWidgetHandler calls. Ringing marks
 * the call active. Off-hook closes the widget, keeps the call active and sets callAnswered. Idle
 * closes the widget, ends the call and clears callAnswered.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Locations;
using Android.Util;
using Android.Telephony;
using Android.App;
using GarneMex;

namespace PeldaTro
{
    /// <summary>
    /// Priority 1000 in the intent filter means it is delivered early among receivers for the same
    /// broadcast.
    /// </summary>
    [BroadcastReceiver(Label = "IncomingCallReciever", Enabled = true, Exported = true), IntentFilter(new String[] { "android.intent.action.PHONE_STATE" }, Priority = 1000)]
    public class IncomingCallReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            string phone_state = intent.Extras.GetString("state");
            try
            {
                if (intent.Action == "android.intent.action.PHONE_STATE")
                {
                    //Get the states responsible for end of a call. This is used to close the "Incoming call widget" if it has not been answered or dismissed before call ends  
                    Bundle extras = intent.Extras;
                    string phoneState = extras.GetString(TelephonyManager.ExtraState);
                    // Only ringing, off-hook and idle are handled; any other state value is
                    // ignored.
                    if (phoneState.Equals(TelephonyManager.ExtraStateRinging))
                    {
                        MyMainHandler.ReportExceptionSafe(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + " PhoneStateRinging", new Exception("DebugCallWidget"), true);
                        CallWidgetHandler.CallStarted(context);
                    }
                    else if(phoneState.Equals(TelephonyManager.ExtraStateOffhook))
                    {
                        MyMainHandler.ReportExceptionSafe(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + " PhoneStateAnswered", new Exception("DebugCallWidget"), true);
                        // CloseWidget is called without endCall, so CallIsActive still returns
                        // true during the answered call.
                        CallWidgetHandler.CloseWidget();
                        CallWidgetHandler.callAnswered = true;
                    }
                    else if (phoneState.Equals(TelephonyManager.ExtraStateIdle))
                    {
                        MyMainHandler.ReportExceptionSafe(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + " PhoneStateHangup", new Exception("DebugCallWidget"), true);
                        // Passing true clears callActive as well as stopping the widget.
                        CallWidgetHandler.CloseWidget(true);
                        CallWidgetHandler.callAnswered = false;

                    }

                }

            }
            catch (Exception e)
            {
                MyMainHandler.ReportExceptionSafe("OnReceive", e, false);
            }
        }
    }
}
