// Handles showing and hiding of the little call widget in upper corner of screen

using System;
using Mono.Data.Sqlite;
using Android.OS;
using Android.App;
using Android.Content;
using GarneMex;

namespace PeldaTro
{
    /// <summary>
    /// Tracks whether a phone call and the call widget service are active; the state is static, so
    /// every caller in the process shares it.
    /// </summary>
    class CallWidgetHandler
    {
        /// <summary>
        /// Uses the application context rather than an activity, so the service can be started and
        /// stopped from a broadcast receiver with no activity on screen.
        /// </summary>
        static Context context = Android.App.Application.Context;
        static bool callActive = false;
        static bool widgetActive = false;
        //The intent that contains widget data
        static Intent widgetIntent;
        /// <summary>
        /// Set true when the phone goes off-hook and false when it goes idle, both by
        /// IncomingCallReceiver.
        /// </summary>
        public static bool callAnswered { get; set; }
        public static bool waitingToOpen { get; set; }

        /// <summary>
        /// Only marks the call as active; the widget itself is started separately by
        /// StartCallWidget.
        /// </summary>
        public static void CallStarted(Context c)
        {
            try
            {
                callActive = true;
            }
            catch (Exception ex)
            {
                MyMainHandler.ReportExceptionSafe("CallStarted", ex, false);
            }
        }

        /// <summary>
        /// Stops the widget service only when widgetActive is set, so repeated calls do nothing.
        /// With endCall false, the call stays active while the widget closes, which is what happens
        /// when a call is answered.
        /// </summary>
        public static void CloseWidget(bool endCall=false)
        {
            try
            {
                if (endCall)
                    callActive = false;

                if(widgetActive)
                {
                    context.StopService(widgetIntent);
                    widgetActive = false;
                }
            }
            catch(Exception ex)
            {
                // Failures are reported under the name "CallEnded".
                MyMainHandler.ReportExceptionSafe("CallEnded", ex, false);
            }
        }

        public static bool CallIsActive()
        {
            return callActive;
        }

        public static bool WidgetIsActive()
        {
            return widgetActive;
        }


        /// <summary>
        /// Reads the newest matching row from incoming_call_directory, copies its JSON fields into
        /// the widget intent and deletes the row. It starts the widget service only if such a row
        /// was found.
        /// </summary>
        public static void StartCallWidget()
        {
            try
            {
                widgetIntent = new Intent(context, typeof(IncomingCallWidgetService));
                
                bool pushFound = false;

                using (var conn = new SqliteConnection("Data Source=" + ProgramManager.dbPath))
                {
                    conn.OpenAsync();
                    try
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            // A row qualifies only if valid=1 and it is younger than its own
                            // time_to_live. For example, time_to_live 30 builds the modifier '-30
                            // seconds', so only rows created within the last 30 seconds match.
                            // Newest rows come first.
                            cmd.CommandText = "SELECT data, otherpart_number FROM incoming_call_directory WHERE valid=1 AND created>=DATETIME('now', '-' || cast(time_to_live as text) || ' seconds') ORDER BY created DESC";
                            var reader = cmd.ExecuteReader();
                            // Only the first row is used. GetString throws if the JSON lacks any
                            // of the four keys; the catch below then reports it, pushFound is
                            // already true, and the service still starts with whatever extras were
                            // set.
                            if (reader.Read())
                            {
                                pushFound = true;

                                Org.Json.JSONObject pushData = new Org.Json.JSONObject(reader["data"].ToString());
                                String pushNumber = reader["otherpart_number"].ToString();
                                widgetIntent.PutExtra("name", pushData.GetString("name"));
                                widgetIntent.PutExtra("pbx", pushData.GetString("pbx"));
                                widgetIntent.PutExtra("queueName", pushData.GetString("queueName"));
                                widgetIntent.PutExtra("transferedFrom", pushData.GetString("transferedFrom"));
                                widgetIntent.PutExtra("number", pushNumber);

                                // The reader is closed before the same command object is reused
                                // for the delete.
                                reader.Close();

                                // Deletes every stored row for that number, including older ones,
                                // so a later start cannot reuse them.
                                cmd.CommandText = "DELETE FROM incoming_call_directory WHERE otherpart_number=@number";
                                cmd.Parameters.AddWithValue("@number", pushNumber);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MyMainHandler.ReportExceptionSafe("StartCallWidget", ex, false);
                    }
                    finally
                    {
                        conn.Close();
                    }
                }

                // widgetActive is set only after the service start call returns, so a failed start
                // leaves it false and CloseWidget will not try to stop it.
                if (pushFound)
                {
                    try
                    {
                        // From API level 26, a service started from the background must use
                        // StartForegroundService, and that service must then call startForeground
                        // soon after.
                        if ((int)Android.OS.Build.VERSION.SdkInt >= 26)
                        {
                            context.StartForegroundService(widgetIntent);
                            // A timestamped trace entry is sent through the exception reporter,
                            // using a placeholder exception.
                            MyMainHandler.ReportExceptionSafe(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + "CallWidgetHandler StartForegroundService called", new Exception("DebugCallWidget"), true);
                        }
                        else
                        {
                            context.StartService(widgetIntent);
                            MyMainHandler.ReportExceptionSafe(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + "CallWidgetHandler StartService called", new Exception("DebugCallWidget"), true);
                        }

                        widgetActive = true;
                    }
                    catch (Exception ex)
                    {
                        MyMainHandler.ReportExceptionSafe("StartCallWidget", ex, false);
                    }
                }
                else
                {
                    MyMainHandler.ReportExceptionSafe(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + "::PushNotFoundInDB", new Exception("DebugCallWidget"), true);
                    // We have nothing to show. No point in overwhelming user with a notification telling him that
                }
            }
            catch(Exception ex)
            {
                MyMainHandler.ReportExceptionSafe("StartCallWidget", ex, false);
            }
        }
    }
}
