/*
 * Android implementation of MainHandler, bound to one Main activity. Run is the gateway that most
 * UI-changing methods use to post work onto the UI thread, with exceptions caught and passed to
 * ReportException. Errors are written to the console and sent through Logging, either with the
 * current extension and server, or through the static ReportExceptionSafe, which sets Logging up
 * itself and can restrict sending to listed users. Other methods show or hide views of the main
 * activity and return device, OS and app details. InitApplicationAbstract creates the page objects
 * on the first initialization and then starts MainActivity.Start on a separate thread.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using GarneMex;

using Android.Content;
using Android.Graphics;
using Android.Views.Animations;
using Android.Widget;
using Android.App;
using Android.Media;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Net;
using Android.Views;
using System.Timers;
using Android.Hardware;
using System.IO;
using static Android.Media.AudioManager;
using Android.Net.Wifi;
using Android.Telephony;
using Android.Bluetooth;

using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Text;
using System.Web.Services.Protocols;
using Android.Provider;
using Java.Security;
using Android.Graphics.Drawables;
using solvelor;
using PeldaTro.Handlers;
using System.Globalization;
using Firebase.Iid;
using solvelor.PeldaTro;
using Java.Util;
using Android.AccessibilityServices;
using Android.Webkit;

using Android.Gms.Common;
using PeldaTro.misc.permission;
using Sentry.Protocol;
using PeldaTro.Pages;
using static Android.App.AlertDialog;

namespace PeldaTro
{
    public class MyMainHandler : MainHandler
    {
        /// <summary>
        /// The activity whose views, resources and package info every instance method uses.
        /// </summary>
        private Main MainActivity;
        /// <summary>
        /// For ReportExceptionSafe with limitedDebug set: maps a substring of ProgramManager.WsUrl
        /// to the extensions whose errors may be sent.
        /// </summary>
        private static readonly IDictionary<string, List<string>> debugUsers = new Dictionary<string, List<string>> { { "site-one.example", new List<string> {"04", "14", "20", "60", "91" } },
        {"site-two.example", new List<string> { "01"
            ,"08"
            ,"12"
            ,"13"
            ,"14"
            ,"16"
            ,"23"
            ,"25"
            ,"8887"
        } }
        };
        public MyMainHandler(Main main)
        {
            MainActivity = main;
        }
        /// <summary>
        /// Android runs the action at once when the caller is already on the UI thread, and
        /// otherwise queues it. An exception thrown by del is caught inside the action and
        /// reported, so it never reaches the caller. The outer catch only covers failures of the
        /// posting itself.
        /// </summary>
        public override void Run(MainHandlerDelegate del)
        {
            try
            {
                MainActivity.RunOnUiThread(new Action(() =>
                {
                    try
                    {
                        del();
                    }
                    catch(Exception ex)
                    {
                        ReportException("Run", ex, true);
                    }
                })
                );
            }
            catch (Exception ex)
            {
                ReportException("Run", ex, true);
            }
        }

        /// <summary>
        /// Always prints the message and stack trace. It sends to Logging only when toInsights is
        /// true and the exception is not a ThreadAbortException. UserId and ServerName are set
        /// before each send so that the report carries the current extension and server. Any
        /// failure inside is printed and swallowed, so this method does not throw.
        /// </summary>
        public override void ReportException(string functionName, Exception ex, bool toInsights = true)
        {
            try
            {
                Console.WriteLine("[EXCEPTION] in "+functionName+": " + ex.Message);
                Console.WriteLine("[STACKTRACE]: " + ex.StackTrace);

                if (toInsights && ex.GetType() != typeof(ThreadAbortException))
                {
                    Logging.UserId = ProgramManager.Extension;
                    Logging.ServerName = ProgramManager.WsUrl;
                    Logging.Send(SentryLevel.Error, ex, functionName);

                }
            }catch(Exception ex2)
            {
                Console.WriteLine("FAILED TO ReportException");
                Console.WriteLine(ex2);
            }
        }
        /// <summary>
        /// Static, so it can be used without a MyMainHandler instance; it calls Logging.Init itself
        /// on each call before sending.
        /// </summary>
        public static void ReportExceptionSafe(string name, Exception ex, bool limitedDebug = false)
        {
            string appId = "UnknownApp";
            appId = "(mbx)";

            //try to make them nonnull
            if (string.IsNullOrEmpty(ProgramManager.Extension) || string.IsNullOrEmpty(ProgramManager.WsUrl))
            {
                ProgramManager.LoadHttpAuthentication();
            }

            //check if should send
            bool shouldsend = false;
            // With limitedDebug set, sending happens only if WsUrl contains one of the listed
            // hosts and Extension appears in that host's list. For example, an empty Extension
            // leaves shouldsend false, and the method returns without sending.
            if (limitedDebug && !string.IsNullOrEmpty(ProgramManager.Extension) && !string.IsNullOrEmpty(ProgramManager.WsUrl))
            {
                List<string> extensions;
                // The second host is tested only when the first test fails, so the first matching
                // host decides which list is checked.
                if ((ProgramManager.WsUrl.Contains("site-one.example") && debugUsers.TryGetValue("site-one.example", out extensions))
                    || (ProgramManager.WsUrl.Contains("site-two.example") && debugUsers.TryGetValue("site-two.example", out extensions)))
                {
                    if (extensions.Contains(ProgramManager.Extension))
                    {
                        shouldsend = true;
                    }
                }
            }

            // Without limitedDebug this check passes, so every call sends.
            if (limitedDebug && !shouldsend)
            {
                return;
            }

            Logging.Init("https://SENTRY_KEY@sentry.io/SENTRY_PROJECT_ID", appId, Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0).VersionCode.ToString(), Android.OS.Build.VERSION.Release, "android", Android.OS.Build.Model);

            // Falls back to fixed placeholders when the values are still empty after the load
            // attempt above.
            Logging.UserId = string.IsNullOrEmpty(ProgramManager.Extension) ? "UnknownUser" : ProgramManager.Extension;
            Logging.ServerName = string.IsNullOrEmpty(ProgramManager.WsUrl) ? "UnknownWsUrl" : ProgramManager.WsUrl;

            Logging.Send(SentryLevel.Error, ex, "ReportExceptionSafe: " + name );

        }
        /// <summary>
        /// Starts the app's launch intent with ClearWhenTaskReset. It does not finish the current
        /// activity itself.
        /// </summary>
        public override void RestartAppAbstract()
        {
            Intent i = MainActivity.PackageManager.GetLaunchIntentForPackage(MainActivity.PackageName);
            i.AddFlags(ActivityFlags.ClearWhenTaskReset);
            MainActivity.StartActivity(i);
        }
        /// <summary>
        /// Opens the Authentication activity and aborts the web service call, if one exists.
        /// </summary>
        public override void NotAuthorizedAbstract()
        {
            MainActivity.StartActivity(typeof(Authentication));
            if (ProgramManager.WebService != null)
            {
                ProgramManager.WebService.Abort();
            }
        }

        /// <summary>
        /// Logs the memory figures on every call. Then true hides the layCallingInfo bar and false
        /// shows it; the change is posted to the UI thread.
        /// </summary>
        public override void HideConnectionBar(bool trueorfalse)
        {
            // the following lines are to get the memory that is free to use
            Android.App.ActivityManager.MemoryInfo mi = new Android.App.ActivityManager.MemoryInfo();
            String ACTIVITY_SERVICE = "activity";
            Android.App.ActivityManager activityManager = (Android.App.ActivityManager)Android.App.Application.Context.GetSystemService(ACTIVITY_SERVICE);
            activityManager.GetMemoryInfo(mi);
            Console.WriteLine("mi.AvailMem " + mi.AvailMem);
            Console.WriteLine("mi.LowMemory " + mi.LowMemory);
            Console.WriteLine("mi.Threshold " + mi.Threshold);

            if (trueorfalse)
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.layCallingInfo).Visibility = ViewStates.Gone;
                });
            }
            else
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.layCallingInfo).Visibility = ViewStates.Visible;
                });

            }
        }

        /// <summary>
        /// Posted to the UI thread. When the hidden page is the active one, navigation switches to
        /// the Call page, so the active page is never one whose menu entry is gone.
        /// </summary>
        public override void ShowPageInMenu(ProgramManager.PageType page, bool show)
        {
            Run(delegate
            {
                if (!show)
                {
                    MainActivity.PageMap[page].Visibility = ViewStates.Gone;
                    if (page == ProgramManager.ActivePageType)
                    {
                        MainActivity.NavigationController.ChangePage(ProgramManager.PageType.Call);
                    }
                }
                else
                {
                    MainActivity.PageMap[page].Visibility = ViewStates.Visible;
                }
            });
        }

        /// <summary>
        /// A dialog with a single "ok" button that only closes it. It is built and shown on the UI
        /// thread.
        /// </summary>
        public override void ShowErrorMessage(String title, String message)
        {

            ProgramManager.MainHandler.Run(delegate
            {

                var alertDialog = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, 16974123));
                alertDialog.SetNegativeButton(Resource.String.ok, (sender, e) => { });
                Android.App.AlertDialog alert = alertDialog.Create();
                alert.SetTitle(title);
                alert.SetMessage(message);
                alert.Show();

            });
        }
        /// <summary>
        /// The text change and the bar visibility are both posted to the UI thread. A null or empty
        /// status hides the bar, and any other status shows it.
        /// </summary>
        public override void SetConnectionStatus(string status)
        {

            // Because the setting of text cannot be performed in a different thread, it must be done in the UI-thread

            Run(delegate
            {
                MainActivity.FindViewById<TextView>(Resource.Id.txtCallingInfo).Text = status;
            });

            HideConnectionBar(string.IsNullOrEmpty(status));

        }

        /// <summary>
        /// isItTrue true hides the bar, using ForceHide when forced is set, and false shows it, so
        /// a call without arguments shows the bar. Nothing happens while MainLoadingBar is null.
        /// </summary>
        public override void HideLoadingBar(bool isItTrue = false, bool forced = false)
        {
            if(MainActivity.MainLoadingBar==null)
            {
                return;
            }
            if (isItTrue)
            {
                if (forced)
                {
                    Run(delegate
                    {
                        MainActivity.MainLoadingBar.ForceHide();
                    });
                }
                else
                {
                    Run(delegate
                    {
                        MainActivity.MainLoadingBar.HideLoadingBar();
                    });
                }
            }
            else
            {
                Run(delegate
                {
                    MainActivity.MainLoadingBar.ShowLoadingBar();
                });
            }
            
        }
        /// <summary>
        /// Same pattern as HideConnectionBar, applied to the layFirstLoading view.
        /// </summary>
        public override void HideLoadingScreen(bool trueorfalse)
        {
            if (trueorfalse)
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.layFirstLoading).Visibility = ViewStates.Gone;
                });
            }
            else
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.layFirstLoading).Visibility = ViewStates.Visible;
                });

            }
        }

        public override void DoConnectionStuff() { }
        /// <summary>
        /// Returns true when the active network reports a connection. Otherwise it also makes the
        /// layCallingInfo bar visible, as a side effect, and returns false.
        /// </summary>
        public override bool ConnectedToInternet()
        {

            ConnectivityManager cm = (ConnectivityManager)MainActivity.GetSystemService(Context.ConnectivityService);
            var networkInfo = cm.ActiveNetworkInfo;
            if (networkInfo != null && networkInfo.IsConnected)
            {
                return true;
            }
            else
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.layCallingInfo).Visibility = ViewStates.Visible;
                });
                return false;
            }
        }
        /// <summary>
        /// Generates a GUID on the first call and stores it under "identifierForVendor" in the
        /// default shared preferences, so later calls return the same value. Apply writes the value
        /// in the background, and clearing the app data produces a new ID.
        /// </summary>
        public override string GetDeviceID()
        {
            string strAndroidID = "";
            ISharedPreferences sharedPref = PreferenceManager.GetDefaultSharedPreferences(this.MainActivity);
            strAndroidID = sharedPref.GetString("identifierForVendor", "");
            if (String.IsNullOrEmpty(strAndroidID))
            {
                ISharedPreferencesEditor editor = sharedPref.Edit();
                strAndroidID = System.Guid.NewGuid().ToString();
                editor.PutString("identifierForVendor", strAndroidID);
                editor.Apply();
            }
            return strAndroidID;
        }

        public override string GetOSId()
        {
            return "android";
        }
        public override string GetOSVersion()
        {
            return Android.OS.Build.VERSION.Release;
        }
        public override string GetIsDeveloper()
        {
            return "no";
        }

        public override string GetDeviceType()
        {
            return "Android " + Android.OS.Build.VERSION.Release + "; " + Android.OS.Build.Model;
        }

        public override string GetDeviceModel()
        {
            return Android.OS.Build.Model;
        }

        /// <summary>
        /// Returns the integer VersionCode as a string, not the version name.
        /// </summary>
        public override string GetAppVersion()
        {
            return MainActivity.PackageManager.GetPackageInfo(MainActivity.PackageName, 0).VersionCode.ToString();
        }

        public override string GetAppVariant()
        {
            Console.WriteLine("MainActivity.PackageName " + MainActivity.PackageName);
            return MainActivity.PackageName;
        }


        /// <summary>
        /// Returns the two-letter ISO language of the current UI culture, or an empty string after
        /// reporting an exception.
        /// </summary>
        public override string GetDeviceLanguage()
        {
            try
            {
                return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            }
            catch (Exception ex)
            {
                ReportException("GetDeviceLanguage", ex, true);
                return "";
            }
        }

        /// <summary>
        /// Uses the country of the configured locale, and returns "SE" when that country is empty.
        /// </summary>
        public override string GetCountryCode()
        {
            if (MainActivity.Resources.Configuration.Locale.Country != "")
            {
                return MainActivity.Resources.Configuration.Locale.Country;
            }
            else
            {
                return "SE";
            }
        }
        public override void SetLoadingScreenAbstract(string message)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                MainActivity.FindViewById<TextView>(Resource.Id.txtFirstLoading).Text = message;
            });
        }

        /// <summary>
        /// Looks up a string resource by its name. GetIdentifier returns 0 when no such resource
        /// exists, and then the key itself is returned, as it is after an exception. For example,
        /// with no "cases" resource, "cases" comes back unchanged.
        /// </summary>
        public override string GetStringByKeyName(string key_name)
        {
            try
            {
                int number = MainActivity.Resources.GetIdentifier(key_name, "string", MainActivity.PackageName);
                if (number != 0)
                {
                    return MainActivity.GetString(number);
                }
                return key_name;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return key_name;
        }
        /// <summary>
        /// Logs why Google Play Services is not usable, and returns true only when it reports
        /// success.
        /// </summary>
        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Android.App.Application.Context);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    Console.WriteLine(GoogleApiAvailability.Instance.GetErrorString(resultCode));
                else
                {
                    Console.WriteLine("Sorry, this device is not supported");
                }
                return false;
            }
            else
            {
                Console.WriteLine("Google Play Services is available.");
                return true;
            }
        }

        /// <summary>
        /// The push token is read only when Play Services is available. A failure there is
        /// reported, and initialization still goes on.
        /// </summary>
        public override void InitApplicationAbstract()
        {

            try
            {
                if (IsPlayServicesAvailable())
                {
                    ProgramManager.PushToken = FirebaseInstanceId.Instance.Token;
                }
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("InitApplicationAbstractex PushToken", ex, true);
            }

            // The service setup, status colours and page objects are created only while
            // ProgramManager.Init is false.
            if (!ProgramManager.Init)
            {


                MainActivity.SetupService();
                // statusDic is filled only when empty, because Dictionary.Add throws on a
                // duplicate key. The empty key maps status "" to the background colour.
                if (MainActivity.statusDic.Count == 0)
                {
                    MainActivity.statusDic.Add("available", Resource.Color.presenceAvailable);
                    MainActivity.statusDic.Add("busy", Resource.Color.presenceOccupado);
                    MainActivity.statusDic.Add("offline", Resource.Color.presenceOffline);
                    MainActivity.statusDic.Add("ringing", Resource.Color.presenceRinging);
                    MainActivity.statusDic.Add("forward", Resource.Color.presenceForward);
                    MainActivity.statusDic.Add("away", Resource.Color.presenceAway);
                    MainActivity.statusDic.Add("", Resource.Color.colorBackground);
                }

                ProgramManager.PageCall = new MyPageCall(MainActivity);
                ProgramManager.PageCallLog = new MyPageCallLog(MainActivity);
                ProgramManager.PageExtensions = new MyPageExtensions(MainActivity);
                ProgramManager.PageQueues = new MyPageQueues(MainActivity);
                ProgramManager.PageSettings = new MyPageSettings(MainActivity);
                ProgramManager.PageDevices = new MyPageDevices(MainActivity);
                ProgramManager.PageCallback = new MyPageCallback(MainActivity);
                ProgramManager.PageMessages = new MyPageMessages(MainActivity);
                ProgramManager.PagePriority = new MyPagePriority(MainActivity);
                ProgramManager.PageVoicemail = new MyPageVoicemail(MainActivity);


                MainActivity.NavigationController.mainMenuActive = false;
                MainActivity.NavigationController.MyExtensionMenuActive = false;
            }


            // For a CALL_PRIVILEGED intent, puts the scheme-specific part of the intent data on
            // the call page's display; for example, "tel:123" gives "123". This needs PageCall,
            // which the block above creates on the first initialization.
            if (MainActivity.Intent.Action == "android.intent.action.CALL_PRIVILEGED")
            {
                ProgramManager.PageCall.SetNumberOnDisplay(MainActivity.Intent.Data.SchemeSpecificPart);
            }


            // Asks for permission to read contacts.
            PermissionRequester.Request(Android.Manifest.Permission.ReadContacts, null, true);

            // MainActivity.Start runs on a thread created by ThreadHandler, so this method returns
            // without waiting for it.
            Thread t = ProgramManager.ThreadHandler.CreateThread(MainActivity.Start);
            t.Start();

        }

        /// <summary>
        /// Decodes Base64 text with Android's Default flags.
        /// </summary>
        public override byte[] base64stringToByteArray(string base64data)
        {
            return Android.Util.Base64.Decode(base64data, Android.Util.Base64Flags.Default);
        }

        /// <summary>
        /// Shows a dialog with no buttons, and a System.Timers.Timer cancels it after duration
        /// milliseconds, so 2000 closes it after about two seconds. The dialog is built on
        /// Main.MainActivity, not on this handler's field.
        /// </summary>
        public override void FlashInfo(string text, double duration)
        {
            Run(delegate
            {
                var alertDialog = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(Main.MainActivity, 16974123));

                // Show the dialog (and get a reference to it)
                Android.App.AlertDialog alert = alertDialog.Create();
                alert.SetMessage(text);
                alert.Show();

                // Close dialog after duration
                System.Timers.Timer timer = new System.Timers.Timer(duration);
                timer.Elapsed += delegate
                {
                    alert.Cancel();
                    timer.Stop();
                };
                timer.Start();

            });
        }

    }
}
