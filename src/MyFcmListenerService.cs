/*
 * Handles incoming Firebase push messages and routes them by their data keys. A push with action
 * "register" opens Main for softphone registration. A push with a "c-alert-type" key either
 * becomes a system notification or, for display_caller_name, is written to the
 * incoming_call_directory table in SQLite, after which the call widget is scheduled on a
 * thread-pool thread. The static CallWidgetHandler.waitingToOpen flag is shared between pushes and
 * keeps a second launch from starting while one is pending. Every exception on the calling thread
 * is caught and reported rather than allowed to escape.
 */
using System;

using Android.App;
using Android.Content;
using Firebase.Messaging;

using GarneMex;
using PeldaTro.Handlers;
using Mono.Data.Sqlite;
using System.Threading;
using solvelor.PeldaTro;

namespace PeldaTro
{
    /// <summary>
    /// These filters make the service receive the Firebase messaging event and the boot-completed
    /// broadcast.
    /// </summary>
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    [IntentFilter(new[] { Android.Content.Intent.ActionBootCompleted })]
    public class MyFcmListenerService : FirebaseMessagingService
    {
        public MyFcmListenerService() { }

        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            try
            {
                // Action pushes are checked first. Only "register" is acted on and returns; any
                // other action falls through to the alert-type handling below.
                if (message.Data.ContainsKey("action"))
                {
                    string action = message.Data["action"];
                    Console.WriteLine("action: " + action);

                    if (action.Equals("register"))
                    {
                        Intent i = new Intent(this, typeof(Main));
                        // A Service is not an Activity, so starting an activity from it needs the
                        // NewTask flag.
                        i.AddFlags(ActivityFlags.NewTask);
                        i.SetAction("SOFTPHONE_REGISTER");
                        i.PutExtra("SoftphoneExtraData", "register");

                        this.StartActivity(i);

                        return;
                    }
                }

                string alertType;

                bool result = message.Data.TryGetValue("c-alert-type", out alertType);

                if (!result)
                {
                    //not an alert push (softphone push)
                    return;
                }

                Console.WriteLine("[WidgetDebug] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + " MyFcmListenerService Message:    " + alertType);

                // While Main.isRunning is true, these four types match none of the branches, so no
                // notification is shown.
                if (!Main.isRunning && (alertType == "custom_message" || alertType == "callback"))
                {
                    string alertBody;
                    bool hasBody = message.Data.TryGetValue("c-alert-body", out alertBody);
                    if (!hasBody) alertBody = "";

                    string alertTitle;

                    // A missing or empty title falls back to the app name.
                    if (!message.Data.TryGetValue("c-alert-title", out alertTitle) || alertTitle == "") alertTitle = Resources.GetString(Resource.String.app_name);

                    if (alertBody == "" && alertTitle == "") return;

                    if (alertType == "callback")
                    {
                        // The default text is used only when the key is absent. A body that is
                        // present but empty stays empty.
                        if (!hasBody) alertBody = Resources.GetString(Resource.String.callback_finished);

                        // Every callback and custom notification uses the same id and no tag, so
                        // each new one replaces the one before it.
                        SendNotification(Resource.Drawable.ic_callback, alertTitle, alertBody, "OPEN_PAGE_Callback", Main.NotificationCallback, "", null);
                    }
                    else
                    {
                        SendNotification(Resource.Drawable.ic_notification, alertTitle, alertBody, "", Main.NotificationCallback, "", null);
                    }
                }
                else if (!Main.isRunning && (alertType == "new_message" || alertType == "new_sms"))
                {
                    string alertBody = message.Data["c-alert-body"];
                    string alertTitle = message.Data["c-alert-otherpart"];

                    if (alertBody == null) return;

                    Android.Graphics.Bitmap userImageThumb = null;
                    try
                    {
                        // A thumbnail is looked up only for new_message with a known other party.
                        // If the lookup fails, it is reported and the notification is still sent
                        // without a large icon.
                        userImageThumb = (alertType == "new_message" && alertTitle != null) ? MyContactHandler.GetUserBitmap(alertTitle) : null;
                    }
                    catch (Exception ex)
                    {
                        ProgramManager.ReportException("Failed to get image in FCM service", ex, true);
                    }

                    // The other party is passed as the tag. Notifications share the id
                    // Main.NotificationMessage, so one per party is kept, and a new message from
                    // the same party replaces the old one.
                    SendNotification(Resource.Drawable.icon_no_back_org, Resources.GetString(Resource.String.app_name), alertBody, "OPEN_PAGE_Messages", Main.NotificationMessage, alertTitle, userImageThumb);
                }
                else if (alertType == "new_voicemail")
                {
                    string alertTitle = message.Data["c-alert-title"];
                    string alertBody = message.Data["c-alert-body"];

                    if (alertBody != null)
                        SendNotification(Resource.Drawable.ic_voicemail, Resources.GetString(Resource.String.app_name), alertBody, "OPEN_PAGE_Voicemail", Main.NotificationMessage, alertTitle, null);
                }
                else if (alertType == "display_caller_name")
                {
                    // ReportExceptionSafe is used here as a trace log. The Exception only labels
                    // the entry as DebugCallWidget.
                    MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "ReceivedPush", new Exception("DebugCallWidget"));
                    // On API 23 and later, without overlay permission, the push is dropped before
                    // anything is stored or shown. Older versions skip this check.
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M && !Android.Provider.Settings.CanDrawOverlays(Application.Context))
                    {
                        MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "CanDrawOverlays FALSE", new Exception("DebugCallWidget"));
                        return;
                    }
                    
                    // While a launch is pending, the push is only logged, and even the database
                    // write below is skipped.
                    if (!CallWidgetHandler.waitingToOpen)
                    {
                        Console.WriteLine("[WidgetDebug] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + " MyFcmListenerService: in display_caller_name");
                        string alertData = message.Data["c-alert-data"];
                        string otherpart = message.Data["c-alert-otherpart"];
                        string ttl = message.Data["c-alert-ttl"];
                        string callid = message.Data["c-alert-callid"];

                        //save caller name to database
                        using (SqliteConnection writeCon = new SqliteConnection("Data Source=" + GarneMex.ProgramManager.dbPath))
                        {
                            writeCon.OpenAsync();
                            try
                            {
                                using (SqliteCommand cmd = writeCon.CreateCommand())
                                {
                                    int rowsAffected = 0;

                                    // All four parameters are bound once and reused by whichever
                                    // statement the branches below run.
                                    cmd.Parameters.AddWithValue("@callid", callid);
                                    cmd.Parameters.AddWithValue("@otherpart", otherpart);
                                    cmd.Parameters.AddWithValue("@data", alertData);
                                    cmd.Parameters.AddWithValue("@ttl", ttl);

                                    // Only rows still inside their own time_to_live are matched.
                                    // With ttl 30, a row created 20 s ago is found, while one
                                    // created 40 s ago is not and leads to a fresh insert. Only
                                    // the first row is read.
                                    cmd.CommandText = "SELECT callid, otherpart_number, data, valid FROM incoming_call_directory WHERE otherpart_number=@otherpart AND created>=DATETIME('now', '-' || cast(time_to_live as text) || ' seconds')";
                                    SqliteDataReader reader = cmd.ExecuteReader();

                                    if (reader.Read())
                                    {
                                        // There are three outcomes. The same call refreshes its
                                        // row. A different call with the same data adds a new row.
                                        // A different call with different data invalidates the
                                        // number. A row with valid 0 matches none of these, so
                                        // nothing is written.
                                        if ((int)reader["valid"] == 1 && reader["callid"].ToString() == callid)
                                        {
                                            //same call, update
                                            reader.Close();

                                            // Setting created to now restarts the time_to_live
                                            // window. The WHERE clause updates every row for this
                                            // number.
                                            cmd.CommandText = "UPDATE incoming_call_directory SET otherpart_number = @otherpart, data=@data, time_to_live=@ttl, created=DATETIME('now') WHERE otherpart_number=@otherpart";
                                            rowsAffected = cmd.ExecuteNonQuery();
                                            MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "update row, rowsAffected:" + rowsAffected.ToString(), new Exception("DebugCallWidget"));
                                        }
                                        else if ((int)reader["valid"] == 1 && reader["callid"].ToString() != callid && reader["data"].ToString() == alertData)
                                        {
                                            //get new push with same data, make our entry valid again
                                            reader.Close();

                                            cmd.CommandText = "INSERT OR REPLACE INTO incoming_call_directory (callid, otherpart_number, data, time_to_live) VALUES (@callid, @otherpart, @data, @ttl);";
                                            rowsAffected = cmd.ExecuteNonQuery();
                                            MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "renew row, rowsAffected:" + rowsAffected.ToString(), new Exception("DebugCallWidget"));
                                        }
                                        else if ((int)reader["valid"] == 1)
                                        {
                                            //there is another pending entry, invalidate both and cancel
                                            reader.Close();

                                            //invalidate current entry
                                            cmd.CommandText = "UPDATE incoming_call_directory SET valid=0 WHERE otherpart_number=@otherpart";
                                            rowsAffected = cmd.ExecuteNonQuery();
                                            MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "invalidate row, rowsAffected:" + rowsAffected.ToString(), new Exception("DebugCallWidget"));
                                        }
                                    }
                                    else
                                    {
                                        //no callers in the list
                                        reader.Close();

                                        cmd.CommandText = "INSERT OR REPLACE INTO incoming_call_directory (callid, otherpart_number, data, time_to_live) VALUES (@callid, @otherpart, @data, @ttl);";
                                        rowsAffected = cmd.ExecuteNonQuery();
                                        MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "add row, rowsAffected:" + rowsAffected.ToString(), new Exception("DebugCallWidget"));
                                    }
                                }
                            }
                            finally
                            {
                                writeCon.Close();
                                writeCon.Dispose();
                            }

                            //launch widget
                            if (!CallWidgetHandler.WidgetIsActive() && !CallWidgetHandler.callAnswered)
                            {
                                // The flag is set before queueing so that pushes arriving during
                                // the 1 s delay are ignored.
                                CallWidgetHandler.waitingToOpen = true;

                                //start our widget, after a delay
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    try
                                    {
                                        // StartCallWidget runs on a pool thread about 1 s after
                                        // the push.
                                        Thread.Sleep(1000);

                                        CallWidgetHandler.StartCallWidget();
                                        CallWidgetHandler.waitingToOpen = false;

                                        //check id widget and call are still active after a 15 seconds
                                        ThreadPool.QueueUserWorkItem(ob =>
                                        {
                                            // With the 1 s delay above, the check happens about 16
                                            // s after the push. A widget still showing with no
                                            // active call is then closed.
                                            Thread.Sleep(15000);
                                            if (CallWidgetHandler.WidgetIsActive() && !CallWidgetHandler.CallIsActive())
                                            {
                                                MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "Closing widget, no call after 15 seconds", new Exception("DebugCallWidget"), true);
                                                CallWidgetHandler.CloseWidget(false);
                                            }
                                        });

                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("[WidgetDebug] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + " Could not start widget.");
                                        MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "OnMessageReceived.CouldNotStartWidget", ex, false);
                                    }
                                });
                            }
                            else
                            {
                                MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "Skipping, WidgetIsActive=" + CallWidgetHandler.WidgetIsActive().ToString() + ", callAnswered=" + CallWidgetHandler.callAnswered.ToString(), new Exception("DebugCallWidget"));
                            }
                        }
                    }
                    else
                    {
                        MyMainHandler.ReportExceptionSafe(getCallIdStr(message) + "waitingToOpen TRUE, ignoring", new Exception("DebugCallWidget"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported and not rethrown, so a bad push does not end the
                // service's message handling.
                MyMainHandler.ReportExceptionSafe("OnMessageReceived", ex, false);
            }
        }

        // Builds a log prefix such as "2024-01-01 10:00:00.1234:abc:555 :: " from the current
        // time, the call id and the other party, read from the push data.
        private string getCallIdStr(RemoteMessage message)
        {
            return(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + ":" + message.Data["c-alert-callid"] + ":" + message.Data["c-alert-otherpart"] + " :: ");

        }

        // Builds a notification that opens Main, with the given action if one is supplied, and
        // posts it by id alone or by tag and id together.
        void SendNotification(int icon, string title, string message, string action, int notificationId, string tag, Android.Graphics.Bitmap largeIcon)
        {
            var intent = new Intent(this, typeof(Main));
            // ClearTop brings an existing Main to the front and drops any activities above it,
            // instead of stacking another copy.
            intent.AddFlags(ActivityFlags.ClearTop);
            if (!String.IsNullOrEmpty(action)) intent.SetAction(action);

            // Request code 0 is shared by every notification. OneShot lets the PendingIntent fire
            // only once.
            var pendingIntent = PendingIntent.GetActivity(this, 0 /* Request code */, intent, PendingIntentFlags.OneShot);

            // The notification is posted on the channel with id "msg".
            var notificationBuilder = new AndroidX.Core.App.NotificationCompat.Builder(this, "msg")
                .SetSmallIcon(icon)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetAutoCancel(true)
                .SetSound(Android.Media.RingtoneManager.GetDefaultUri(Android.Media.RingtoneType.Notification))
                .SetContentIntent(pendingIntent);

            if (largeIcon != null) notificationBuilder.SetLargeIcon(largeIcon);

            var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);

            // The system identifies a notification by its tag and id together, so tagged and
            // untagged posts with the same id do not replace each other.
            if (String.IsNullOrEmpty(tag)) notificationManager.Notify(notificationId, notificationBuilder.Build());
            else notificationManager.Notify(tag, notificationId, notificationBuilder.Build());
        }
    }
}
