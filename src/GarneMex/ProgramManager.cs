/*
 * Holds the application's shared static state and drives its lifecycle. Start initialises handlers
 * and pages, LoadXMLFiles prepares the SQLite database, the persistent file and the settings file,
 * and CreateSessionSync then opens a server session on a background thread. SetupSession parses
 * the session JSON and derives user rights, fires WebSessionCreated, and then starts the event
 * thread, three parallel download threads and the extension subscriptions. Credentials live in
 * static fields mirrored to an XML file, and two lock objects serialise access to the
 * authentication and settings files. The reload, extension-change and reconnect paths reset the
 * shared IsReloading, Paused, Stopped and Connected flags and run session creation again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Net;
using System.Threading;
using Mono.Data.Sqlite;
using GarneMex.Calls;
using GarneMex.Callback;
using GarneMex.Contacts;
using GarneMex.Devices;
using GarneMex.Messages;
using GarneMex.Pages;
using GarneMex.Queues;
using GarneMex.SoftphoneManager;
using GarneMex.Voicemail;
using GarneMex.wx3api;

namespace GarneMex
{
    //Handles managing all the different parts and objects
    public static class ProgramManager
    {

        /// <summary>
        /// Invoked by SetupSession with the parsed session JSON, after user rights and menu modules
        /// are set and before the event thread, download threads and subscriptions start; it stays
        /// null when nothing has subscribed.
        /// </summary>
        public static ApiEventDelegate WebSessionCreated;

        //Handlers
        public static ThreadHandler ThreadHandler = new ThreadHandler();

        public static ImageWorker ImageWorker = new ImageWorker();

        public static DateFormatter DateFormatter = new DateFormatter();

        /// <summary>
        /// Lock held around every read, write and delete of the settings XML file in this class, so
        /// LoadXMLFiles, CreateSettingsXML and DeleteAllXML do not interleave on that file.
        /// </summary>
        public static readonly Object WritingSettings = new Object();

        /// <summary>
        /// Lock held by the load, save and clear methods for the authentication XML file and the
        /// credential fields they fill.
        /// </summary>
        public static readonly Object WritingAuthentication = new Object();

        public static string PushToken;

        /// <summary>
        /// Number of seconds a session counts as alive after sessionLastUpdated; once this window
        /// has passed, QueueToEvents schedules a reconnect instead of starting the event thread.
        /// </summary>
        public static int sessionTimeoutLength = 40;

        /// <summary>
        /// Whole seconds since the Unix epoch (UTC) at the last SetupSession. The value 0 means no
        /// session has been set up, and QueueToEvents then skips its age check.
        /// </summary>
        public static long sessionLastUpdated = 0;

        /// <summary>
        /// While true, QueueToEvents returns without starting an event thread; ForcedReload and
        /// StartExtensionChanged set it back to false.
        /// </summary>
        public static bool preventQueueToEvents = false;

        //Values
        public static bool logout = false;

        /// <summary>
        /// True while a reload or session creation is in progress. Reload does nothing while it is
        /// set, and the finally block of CreateSessionSync clears it on every exit.
        /// </summary>
        public static bool IsReloading = false;
        public static bool doReload = false;

        /// <summary>
        /// One-shot flag. The next QueueToEvents call clears it and creates a new session instead
        /// of starting the event listener.
        /// </summary>
        public static bool CreateSessionBeforeQueueToEvents = false;

        public static bool doExtensionChanged = false;

        public static bool Provisioned = false;
        public static bool started = false;

        /// <summary>
        /// Set at the end of Start. LoadExtensionChangedXML and the loading screen in
        /// StopApplication act only once it is true.
        /// </summary>
        public static bool Init = false;

        /// <summary>
        /// Paused and Stopped are set by StopApplication and cleared again by QueueToEvents,
        /// ForcedReload and StartExtensionChanged.
        /// </summary>
        public static bool Paused = false;

        public static bool Stopped = false;

        /// <summary>
        /// Read by QueueToEvents: while false, a new event thread is started there. In this class
        /// it is only ever cleared, never set.
        /// </summary>
        public static bool Connected = false;

        public static bool Destroyed = false;

        public static string LoginExtension = "";

        public static string Password = "";

        public static string Extension = "";

        public static string HttpUsername = "";

        public static string HttpPassword = "";

        public static string WsUrl = "";

        public static string WsBaseUrl = "";

        public static string UrlLocation = "/api/ws/ws_sha1.php";

        public static WebCall CurrentCall;

        public static bool PushTokenRegistered = false;

        /// <summary>
        /// Server time minus local UTC time, in seconds, as computed by SetupSession.
        /// </summary>
        public static int LocalTimeDelay;

        public static string LastEventEpoch;

        public static WebCall InTransferMode = null;

        public static AttendedCall AttendedCall = null;

        public static wsService WebService;

        public static wsSession WebSession;

        /// <summary>
        /// Current event listener. QueueToEvents flags it stopped and replaces it whenever the
        /// program is not connected.
        /// </summary>
        static private EventThread queueToEventThread;

        /// <summary>
        /// Non-null while provisioning runs. ParallelProvisioning refuses to start a second run
        /// while it is set, and the ProvisioningDone handler sets it back to null.
        /// </summary>
        public static Thread provisioningThread;

        public static ContactHandler ContactHandler;

        public static CallHandler CallHandler;

        public static QueueHandler QueueHandler;

        public static DeviceHandler DeviceHandler;

        public static CallbackHandler CallbackHandler;

        public static MessageHandler MessageHandler;

        public static SoftphoneHandler SoftphoneHandler;

        public static VoicemailHandler VoicemailHandler;

        public static PageCall PageCall;

        public static PageCallLog PageCallLog;

        public static PageExtensions PageExtensions;

        public static PageQueues PageQueues;

        public static PageSettings PageSettings;

        public static PageDevices PageDevices;

        public static PageCallback PageCallback;

        public static PageMessages PageMessages;

        public static PagePriority PagePriority;

        public static PageVoicemail PageVoicemail;

        public static MainHandler MainHandler;

        public static DbConnectionHelper DbHelper;

        /// <summary>
        /// Filled from the user_rights table by LoadXMLFiles before any session exists, then reset
        /// and rebuilt from the server by SetupSession.
        /// </summary>
        public static UserRights UserRights = new UserRights();

        /// <summary>
        /// In-memory settings document, loaded or recreated by LoadXMLFiles; file access to it is
        /// guarded by WritingSettings.
        /// </summary>
        public static XMLElement SettingsXML;

        public static XMLElement AuthenticationXML;

        public static XMLElement ApplicationXML;

        /// <summary>
        /// All data files (settings, authentication, persistent XML, the SQLite database and
        /// images) are placed under the user's personal folder.
        /// </summary>
        public static string FileDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public static string ImageFolderPath = Path.Combine(FileDirectory, "images");

        public static string FileSettingsXMLPath = Path.Combine(FileDirectory, "settings.xml");

        public static string FileAuthenticationXMLPath = Path.Combine(FileDirectory, "authentication.xml");

        public static string FileApplicationXMLPath = Path.Combine(FileDirectory, "persistent.xml");

        public static string dbPath = Path.Combine(FileDirectory, "items.db3");

        /// <summary>
        /// Maps each subscription event type to one multicast delegate that combines every handler
        /// added for that type.
        /// </summary>
        private static Dictionary<SubscriptionFactory.EventTypes, ApiEventDelegate> eventDelegates = new Dictionary<SubscriptionFactory.EventTypes, ApiEventDelegate>();

        /// <summary>
        /// Empty until SetupPageOrder fills it.
        /// </summary>
        public static List<PageType> PageOrder = new List<PageType>();

        public static PageType ActivePageType = PageType.None;

        public enum PageType
        {
            None,
            Call,
            CallLog,
            Contacts,
            Messages,
            Devices,
            Callback,
            Queues,
            ActiveCalls,
            Settings,
            Transfer,
            Voicemail,

        }

        public enum SearchType
        {
            calllog,
            phoneBookContact,
            userContact
        }

        public static bool hideAllExtensions;

        /// <summary>
        /// Counts reports across the whole run and is never reset in this class, which caps how
        /// many exceptions are passed on to MainHandler.
        /// </summary>
        static int exceptionCounter = 0;
        /// <summary>
        /// Shorthand for ReportException with the arguments swapped and insights reporting switched
        /// on.
        /// </summary>
        public static void PrintException(Exception ex, string key) { ReportException(key, ex, true); }
        public static void ReportException(string functionName, Exception ex, bool toInsights = true)
        {
            // Trace: over the first six calls the counter goes from 0 to 6 and each report is
            // forwarded. From the seventh call on the counter is above 5, so the report is dropped
            // without any output.
            if (exceptionCounter > 5)
                return;
            exceptionCounter++;

            // Before MainHandler exists, a report only writes one console line without the
            // exception details, and it still counts toward the cap.
            if (MainHandler != null)
            {
                MainHandler.ReportException(functionName, ex, toInsights);
            }
            else
            {
                Console.WriteLine("ERROR Trying to report exception when MainHandler is NULL");
            }
        }

        /// <summary>
        /// Each call appends the same ten page types to the existing list in this fixed order; None
        /// and Transfer are never added.
        /// </summary>
        public static void SetupPageOrder()
        {
            PageOrder.Add(PageType.Call);
            PageOrder.Add(PageType.Contacts);
            PageOrder.Add(PageType.CallLog);
            PageOrder.Add(PageType.Messages);
            PageOrder.Add(PageType.Voicemail);
            PageOrder.Add(PageType.Callback);
            PageOrder.Add(PageType.Devices);
            PageOrder.Add(PageType.Queues);
            PageOrder.Add(PageType.ActiveCalls);
            PageOrder.Add(PageType.Settings);
        }

        public static string sqlCustomEscape(string value)
        {
            // Doubles every single quote so the value can sit inside a single-quoted SQLite
            // literal: it's becomes it''s. A null value throws.
            return value.Replace("\'", "''");
        }

        /// <summary>
        /// Runs a server call and keeps every exception from reaching the caller. A WebException
        /// goes to WebExceptionHandler, which only logs it; any other exception goes to
        /// ReportException.
        /// </summary>
        public static void RunWebServiceMethod(Action myMethodName)
        {
            try
            {
                myMethodName();
            }
            catch (WebException webex)
            {
                WebExceptionHandler("RunWebServiceMethod", webex);
            }
            catch (Exception ex)
            {
                ReportException("RunWebServiceMethod", ex, true);
            }
        }

        /// <summary>
        /// Display or hide the different modules in the application
        /// </summary>
        public static void DisplayModules()

        {
            // Called from LoadXMLFiles and SetupSession. Each menu entry is shown or hidden by
            // exactly one right, except Messages, which needs chat or sms. MainHandler and
            // PageCall are used without a null check, so both must already be set.
            if (UserRights.GetRight(UserRights.Right.terminalrouting))
            {
                MainHandler.ShowPageInMenu(PageType.Devices, true);
            }
            else
            {
                MainHandler.ShowPageInMenu(PageType.Devices, false);
            }
            if (UserRights.GetRight(UserRights.Right.callback_case_user))
            {
                MainHandler.ShowPageInMenu(PageType.Callback, true);
            }
            else
            {
                MainHandler.ShowPageInMenu(PageType.Callback, false);
            }
            if (UserRights.GetRight(UserRights.Right.queues_member))
            {
                MainHandler.ShowPageInMenu(PageType.Queues, true);
            }
            else
            {
                MainHandler.ShowPageInMenu(PageType.Queues, false);
            }
            if (UserRights.GetRight(UserRights.Right.chat) || UserRights.GetRight(UserRights.Right.sms))
            {
                MainHandler.ShowPageInMenu(PageType.Messages, true);
            }
            else
            {
                MainHandler.ShowPageInMenu(PageType.Messages, false);
            }

            if (UserRights.GetRight(UserRights.Right.voicemail))
            {
                MainHandler.ShowPageInMenu(PageType.Voicemail, true);
            }
            else
            {
                MainHandler.ShowPageInMenu(PageType.Voicemail, false);
            }

            // The SMS button on the call page follows only the sms right, even when chat alone
            // keeps the Messages page visible.
            PageCall.ShowSmsButtonAbstract(UserRights.GetRight(UserRights.Right.sms));
        }

        /// <summary>
        /// Writes only the inner exception's message and type when one exists, otherwise the full
        /// exception text; nothing is reported further.
        /// </summary>
        public static void ExceptionHandler(Exception ex)
        {
            if (ex.InnerException != null && ex.InnerException.Message != null)
            {
                Console.WriteLine(ex.InnerException.Message);
                Console.WriteLine(ex.InnerException.GetType().ToString());
            }
            else
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Returns the base64 form of the UTF-8 text HttpUsername:HttpPassword, without any scheme
        /// prefix. For example, username u and password p give u:p, which encodes as dTpw.
        /// </summary>
        public static string getBasicWebAuthorization()
        {
            string value = HttpUsername + ":" + HttpPassword;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            string valueBase64 = Convert.ToBase64String(bytes);
            return valueBase64;
        }

        /// <summary>
        /// Handles all exceptions thrown when calling the webservice
        /// </summary>
        /// <param name="description">The method the exception occured</param>
        /// <param name="ex">The exception</param>
        public static void WebExceptionHandler(string description, WebException ex)
        {
            // Only ProtocolError, ConnectFailure and ConnectionClosed produce console output;
            // every other status passes silently. The tags 1 to 3 tell those branches apart in the
            // log.
            try
            {
                string data = "";
                // Collects the exception's Data entries as key:value pairs separated by commas; a
                // null value appears as empty text.
                if (ex.Data.Count > 0)
                {
                    foreach (System.Collections.DictionaryEntry pair in ex.Data)
                    {
                        data += pair.Key.ToString() + ":" + pair.Value?.ToString() + ", ";
                    }
                }
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    // When the response is an HttpWebResponse, its numeric status code (for
                    // example 401) is logged; otherwise the status name and the Data object are
                    // logged.
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        Console.WriteLine(description + "- HTTP Status Code: " + (int)response.StatusCode);
                    }
                    else
                    {
                        Console.WriteLine(description + "- 1: " + ex.Status.ToString());
                        Console.WriteLine(ex.Data.ToString());
                    }
                }
                else if (ex.Status == WebExceptionStatus.ConnectFailure)
                {
                    Console.WriteLine(description + "- 2: " + ex.Status.ToString());
                    Console.WriteLine(ex.Data.ToString());
                }
                else if (ex.Status == WebExceptionStatus.ConnectionClosed)
                {
                    Console.WriteLine(description + "- 3: " + ex.Status.ToString());
                    Console.WriteLine(ex.Data.ToString());
                }
            }
            catch (Exception wex)
            {
                // Only a failure inside the logging itself reaches the user, as an error message
                // plus a report.
                MainHandler.ShowErrorMessage(description + "- WebExceptionHandler normal except", wex.Message);
                ReportException("WebExceptionHandler", wex, true);
            }
        }

        /// <summary>
        /// Clears all ApiEvent delegates
        /// </summary>
        private static void ClearAllDelegates()
        {
            // Replaces the dictionary rather than clearing it, which drops every registered
            // handler. Start calls it before InitHandlersAndPages, and ResetForExtensionChanged
            // calls it before resetting content.
            eventDelegates = new Dictionary<SubscriptionFactory.EventTypes, ApiEventDelegate>();
        }

        /// <summary>
        /// Adds a new ApiEventDelegate with the specified SubscriptionFactory.EventType
        /// </summary>
        /// <param name="type">The event type</param>
        /// <param name="apiEvent">The delegate to add</param>
        public static void AddApiEventDelegate(SubscriptionFactory.EventTypes type, ApiEventDelegate apiEvent)
        {
            // A null entry is added first so that the += below has a key to combine into. Several
            // delegates for one type form a multicast delegate, and adding the same delegate twice
            // makes it run twice.
            if (!eventDelegates.ContainsKey(type))
                eventDelegates.Add(type, null);
            eventDelegates[type] += apiEvent;
        }

        /// <summary>
        /// Removes an exsisting ApiEventDelegate with the specified SubscriptionFactory.EventType
        /// </summary>
        /// <param name="type">The event type</param>
        /// <param name="apiEvent">The delegate to remove</param>
        public static void RemoveApiEventDelegate(SubscriptionFactory.EventTypes type, ApiEventDelegate apiEvent)
        {
            // The type must already be a key, because the dictionary indexer throws
            // KeyNotFoundException for an unknown key. Removing the last handler leaves null
            // stored under that key.
            eventDelegates[type] -= apiEvent;
        }

        /// <summary>
        /// Converts a JsonValue to a string
        /// </summary>
        /// <param name="value">The JsonValue</param>
        /// <returns>A string</returns>
        public static string ParseJsonValue(JsonValue value)
        {
            // Null maps to an empty string. A JSON string prints with its surrounding quotes, and
            // those are stripped: the string abc prints as "abc" and comes back as abc, while the
            // number 42 comes back as 42. Escape sequences inside the string stay as printed.
            if (value == null)
                return "";
            string result = value.ToString();
            if (result.StartsWith("\"") && result.EndsWith("\""))
            {
                return result.Substring(1, result.Length - 2);
            }
            return result;
        }

        /// <summary>
        /// Converts a JsonValue to an int
        /// </summary>
        /// <param name="value">The JsonValue</param>
        /// <returns>An integer</returns>
        public static int ParseJsonValueToInt(JsonValue value)
        {
            // Null, and any text int.TryParse rejects, both give 0: "12" gives 12, while "12.5" or
            // "abc" give 0.
            if (value == null)
                return 0;
            var strValue = ProgramManager.ParseJsonValue(value);
            int result;
            int.TryParse(strValue, out result);
            return result;
        }

        /// <summary>
        /// Converts a JsonValue to an bool
        /// </summary>
        /// <param name="value">The JsonValue</param>
        /// <returns>A bool</returns>
        public static bool ParseJsonValueToBool(JsonValue value)
        {
            // There is no null check here, unlike the two parsers above. bool.Parse accepts only
            // true or false text in any letter case and throws on anything else, so a quoted JSON
            // string such as "true" throws.
            return bool.Parse(value.ToString());
        }

        /// <summary>
        /// Fills the HTTP credentials, Extension and WsUrl from the authentication file when that
        /// file exists; a missing file leaves the current values unchanged.
        /// </summary>
        public static void LoadHttpAuthentication()
        {
            try
            {
                System.Threading.Monitor.Enter(WritingAuthentication);
                if (System.IO.File.Exists(FileAuthenticationXMLPath))
                {
                    Console.WriteLine("Load http auth from XML");
                    AuthenticationXML = XMLElement.Load(FileAuthenticationXMLPath);
                    HttpUsername = AuthenticationXML.Attribute("HttpUsername").Value();
                    HttpPassword = AuthenticationXML.Attribute("HttpPassword").Value();
                    if (!string.IsNullOrEmpty(HttpPassword))
                    {
                        // Extension is the second piece of HttpUsername when it is split on the
                        // letter m; for example, abcm201 gives 201. A username with no m makes the
                        // index throw, and that exception is caught and reported.
                        string[] usernameArr = HttpUsername.Split('m');
                        Extension = usernameArr[1];
                    }
                    else
                        Extension = "";

                    // WsUrl is read only after Extension, so a failure in the split leaves WsUrl
                    // at its previous value. With an empty HttpPassword, Extension is cleared no
                    // matter what the username is.
                    WsUrl = AuthenticationXML.Attribute("WsUrl").Value();
                }
            }
            catch (Exception ex)
            {
                ReportException("LoadHttpAuthentication", ex, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingAuthentication);
            }
        }

        /// <summary>
        /// Reads LoginExtension and Password from the same file. Unlike LoadHttpAuthentication,
        /// errors here only go to the console and are not reported.
        /// </summary>
        public static void LoadAuthentication()
        {
            try
            {
                System.Threading.Monitor.Enter(WritingAuthentication);
                if (System.IO.File.Exists(FileAuthenticationXMLPath))
                {
                    Console.WriteLine("Load auth from XML");
                    AuthenticationXML = XMLElement.Load(FileAuthenticationXMLPath);
                    LoginExtension = AuthenticationXML.Attribute("LoginExtension").Value();
                    Password = AuthenticationXML.Attribute("Password").Value();
                    Console.WriteLine(LoginExtension);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error when LoadAuthentication: " + ex.Message);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingAuthentication);
            }
        }

        /// <summary>
        /// Writes all five credential fields under the authentication lock. An existing file is
        /// reloaded and each attribute overwritten, which needs all five attributes to be present;
        /// with no file, a new Auth root is built. The file is saved in both cases.
        /// </summary>
        public static void SaveAuthentication()
        {
            try
            {
                System.Threading.Monitor.Enter(WritingAuthentication);
                if (File.Exists(FileAuthenticationXMLPath))
                {
                    Console.WriteLine("Save auth to XML");
                    AuthenticationXML = XMLElement.Load(FileAuthenticationXMLPath);
                    AuthenticationXML.Attribute("HttpUsername").SetValue(HttpUsername);
                    AuthenticationXML.Attribute("HttpPassword").SetValue(HttpPassword);
                    AuthenticationXML.Attribute("LoginExtension").SetValue(LoginExtension);
                    AuthenticationXML.Attribute("Password").SetValue(Password);
                    AuthenticationXML.Attribute("WsUrl").SetValue(WsUrl);
                }
                else
                {
                    Console.WriteLine("Create new auth XML");
                    AuthenticationXML = new XMLElement("Auth");
                    AuthenticationXML.AddAttribute("HttpUsername", HttpUsername);
                    AuthenticationXML.AddAttribute("HttpPassword", HttpPassword);
                    AuthenticationXML.AddAttribute("LoginExtension", LoginExtension);
                    AuthenticationXML.AddAttribute("Password", Password);
                    AuthenticationXML.AddAttribute("WsUrl", WsUrl);
                }

                AuthenticationXML.Save(FileAuthenticationXMLPath);
            }
            catch (Exception ex)
            {
                ReportException("SaveAuthentication", ex, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingAuthentication);
            }
        }

        /// <summary>
        /// Empties the four credential fields and their attributes but keeps WsUrl. It works on the
        /// AuthenticationXML already in memory, so a load or save must have run earlier. The fields
        /// are cleared before the XML, so they stay empty even if the XML step throws.
        /// </summary>
        public static void ClearAuthentication()
        {
            try
            {
                System.Threading.Monitor.Enter(WritingAuthentication);
                if (File.Exists(FileAuthenticationXMLPath))
                {
                    HttpUsername = "";
                    HttpPassword = "";
                    LoginExtension = "";
                    Password = "";
                    AuthenticationXML.Attribute("HttpUsername").SetValue("");
                    AuthenticationXML.Attribute("HttpPassword").SetValue("");
                    AuthenticationXML.Attribute("LoginExtension").SetValue("");
                    AuthenticationXML.Attribute("Password").SetValue("");
                    AuthenticationXML.Save(FileAuthenticationXMLPath);
                }
            }
            catch (Exception ex)
            {
                ReportException("ClearAuthentication", ex, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingAuthentication);
            }
        }

        /// <summary>
        /// Only the settings file is removed; the authentication and persistent files stay on disk.
        /// </summary>
        public static void DeleteAllXML()
        {
            System.Threading.Monitor.Enter(WritingSettings);
            try
            {
                if (File.Exists(FileSettingsXMLPath))
                {
                    File.Delete(FileSettingsXMLPath);
                }
            }
            catch (Exception ex)
            {
                ReportException("DeleteAllXML", ex, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingSettings);
            }

        }

        /// <summary>
        /// Removes the SQLite file. On its next run LoadXMLFiles finds no application_data table,
        /// so it builds the schema from version 0.
        /// </summary>
        public static void DeleteDatabase()
        {
            try
            {
                if (File.Exists(dbPath))
                {
                    File.Delete(dbPath);
                }

            }
            catch (Exception ex)
            {
                ReportException("DeleteDatabase", ex, true);
            }
        }

        public static void DeleteAllFiles()
        {
            DeleteAllXML();
            DeleteDatabase();
        }

        /// <summary>
        /// Deleting and then reloading leaves a settings file with default values and a database
        /// whose schema is built from version 0.
        /// </summary>
        public static void ResetAllFiles()
        {
            DeleteAllFiles();
            LoadXMLFiles();
        }

        /// <summary>
        /// Runs provisioning on a background thread, at most one run at a time. It returns at once
        /// when provisioning is already done or while provisioningThread is set.
        /// </summary>
        public static void ParallelProvisioning()
        {
            if (Provisioned || provisioningThread != null)
                return;

            provisioningThread = ThreadHandler.CreateThread(() =>
            {
                Provisioning provisioning = new Provisioning();
                provisioning.ProvisioningDone += (string message) =>
                {
                    // Clearing the field here allows a later call to start provisioning again.
                    provisioningThread = null;

                    // Outcome dispatch: extension_changed schedules the extension-change flow.
                    // success, and any message containing Connection Error or Unknown application
                    // Error, do nothing. Every other message schedules the not-authorised flow.
                    if (message == "extension_changed")
                    {
                        ThreadHandler.ScheduleExtensionChanged();
                    }
                    else if (message != "success" && !message.Contains("Connection Error") && !message.Contains("Unknown application Error"))
                    {
                        ThreadHandler.ScheduleNotAuthorized();
                    }
                };
                // Passes the LoginExtension and Password values that are current when the thread
                // runs.
                provisioning.Start(ProgramManager.LoginExtension, ProgramManager.Password);
            });
            provisioningThread.Start();
        }

        /// <summary>
        /// Loads all XML files
        /// </summary>
        public static void LoadXMLFiles()
        {
            // Runs three independent stages, each in its own try block: database setup with user
            // rights, then the persistent application file, then the settings file. A failure in
            // one stage is reported and the next stage still runs.
            try
            {
                //Create image directory if it does not exist
                System.IO.Directory.CreateDirectory(ProgramManager.ImageFolderPath);
                // Creates the userphoto and phonebookphoto subfolders under the images folder;
                // CreateDirectory leaves an existing folder unchanged.
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(ProgramManager.ImageFolderPath, MainHandler.ImageFolder.userphoto.ToString()));
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(ProgramManager.ImageFolderPath, MainHandler.ImageFolder.phonebookphoto.ToString()));
                MainHandler.ListAllFilesForDebug();

                DbHelper = new DbConnectionHelper(ProgramManager.dbPath);
                DbHelper.OpenAsync();
                int currentDBVersion = 0;
                int lastAppVersion = 0;
                List<String> postFixes = new List<string>();
                bool tableExsists = false;
                // Looks up application_data in sqlite_master, where any returned row means the
                // table exists. For a new or deleted database, currentDBVersion stays 0.
                using (SqliteCommand dbTableCheckCmd = DbHelper.DbConnection.CreateCommand())
                {
                    dbTableCheckCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='application_data'";
                    SqliteDataReader reader = dbTableCheckCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        tableExsists = true;
                    }
                }

                if (tableExsists)

                {

                    using (SqliteCommand dbTableVersionCmd = DbHelper.DbConnection.CreateCommand())

                    {

                        dbTableVersionCmd.CommandText = "SELECT the_value FROM application_data WHERE the_key='db_version'";

                        SqliteDataReader reader = dbTableVersionCmd.ExecuteReader();

                        while (reader.Read())

                        {

                            // A missing row or a non-numeric value leaves 0; if several rows are
                            // returned, the last one read wins.
                            currentDBVersion = int.TryParse(reader["the_value"].ToString(), out currentDBVersion) ? currentDBVersion : 0;

                        }

                    }



                    using (SqliteCommand dbTableLastVersionCmd = DbHelper.DbConnection.CreateCommand())

                    {

                        dbTableLastVersionCmd.CommandText = "SELECT the_value FROM application_data WHERE the_key='last_app_version'";

                        SqliteDataReader reader = dbTableLastVersionCmd.ExecuteReader();

                        if (reader.Read())

                        {

                            lastAppVersion = int.TryParse(reader["the_value"].ToString(), out lastAppVersion) ? lastAppVersion : 0;

                            // Databases last used by an app version below 70 get their phonebook
                            // rows in persistent_data deleted, but only after the schema queries
                            // below have run.
                            if (lastAppVersion < 70)

                            {

                                postFixes.Add("DELETE FROM persistent_data WHERE the_key LIKE '%phonebook%'");

                            }

                        }

                    }

                }



                Console.WriteLine("db_version " + currentDBVersion);



                // DbStructure returns the schema queries that apply from currentDBVersion onward;
                // each one runs in list order as its own command.
                List<string> resultSet = DbHelper.DbStructure(currentDBVersion);



                foreach (string query in resultSet)

                {

                    using (SqliteCommand cmd = DbHelper.DbConnection.CreateCommand())

                    {

                        cmd.CommandText = query;

                        cmd.ExecuteNonQuery();

                    }

                }



                // The post-fixes run after the schema update, so the tables they touch already
                // exist.
                foreach (string postFix in postFixes)

                {

                    using (SqliteCommand cmd = DbHelper.DbConnection.CreateCommand())

                    {

                        cmd.CommandText = postFix;

                        var test = cmd.ExecuteNonQuery();

                    }

                }



                using (SqliteCommand sqliteCommand = DbHelper.DbConnection.CreateCommand())

                {

                    sqliteCommand.CommandText = "SELECT name FROM user_rights";

                    SqliteDataReader reader = sqliteCommand.ExecuteReader();

                    while (reader.Read())

                    {

                        // Each stored name is turned into a UserRights.Right by Enum.Parse. A name
                        // that is not a member of the enum throws, which skips DisplayModules and
                        // the rest of this stage.
                        UserRights.Right rightType = (UserRights.Right)Enum.Parse(typeof(UserRights.Right), reader["name"].ToString());

                        UserRights.SetRight(rightType, true);

                    }

                }

                // The menus are shown from the rights just read from the database, before any
                // session exists.
                DisplayModules();
            }
            catch (Exception e)
            {
                ReportException("LoadXMLFiles Setup database", e, true);
            }
            finally
            {
                // The connection is closed whether or not the setup succeeded.
                DbHelper.Close();
            }



            try
            {
                // persistent.xml stores the running app version under
                // Application/last_app_version, creating the element or the attribute when it is
                // missing.
                if (System.IO.File.Exists(FileApplicationXMLPath))
                {
                    ApplicationXML = XMLElement.Load(FileApplicationXMLPath);
                    if (!ApplicationXML.HasElement("Application"))
                    {
                        XMLElement applicationElement = new XMLElement("Application");
                        applicationElement.AddAttribute("last_app_version", MainHandler.GetAppVersion());
                        ApplicationXML.AddElement(applicationElement);
                    }
                    else if (!ApplicationXML.Element("Application").HasAttribute("last_app_version"))
                    {
                        ApplicationXML.Element("Application").AddAttribute("last_app_version", MainHandler.GetAppVersion());
                    }
                    else
                    {
                        ApplicationXML.Element("Application").Attribute("last_app_version").SetValue(MainHandler.GetAppVersion());
                    }
                }
                else
                {
                    ApplicationXML = new XMLElement("PersistentData");
                    XMLElement applicationElement = new XMLElement("Application");
                    applicationElement.AddAttribute("last_app_version", MainHandler.GetAppVersion());
                    ApplicationXML.AddElement(applicationElement);
                }
                ApplicationXML.Save(FileApplicationXMLPath);
            }
            catch (Exception ex)
            {
                ReportException("create/update PersistentXML", ex, true);
                // A persistent file that cannot be read or updated is deleted, so the next run
                // builds a new one.
                if (File.Exists(FileApplicationXMLPath))
                    File.Delete(FileApplicationXMLPath);
            }

            // Stays true unless an existing settings file loads completely; that includes the case
            // where loading throws.
            bool settingsMissing = true;
            try
            {
                System.Threading.Monitor.Enter(WritingSettings);
                //Parse XML if it exists
                if (System.IO.File.Exists(FileSettingsXMLPath))
                {
                    Console.WriteLine("Load saved settings XML");
                    SettingsXML = XMLElement.Load(FileSettingsXMLPath);
                    // Stored statuses and status mappings are passed to PageSettings only when
                    // their elements are present.
                    if (SettingsXML.HasElement("Statuses"))
                    {
                        PageSettings.UpdateSettingsStatuses();
                    }
                    if (SettingsXML.HasElement("StatusMappings"))
                    {
                        PageSettings.LoadSettingsStatusMappings();
                    }

                    // A settings file without an Application element gets one with the same
                    // defaults CreateSettingsXML uses, and is saved straight away.
                    if (!SettingsXML.HasElement("Application"))
                    {
                        XMLElement applicationElement = new XMLElement("Application");
                        applicationElement.AddAttribute("language", "Phone");
                        applicationElement.AddAttribute("dialdirection", "default");
                        // Device local storage is set to youcallpbx, while the XML attribute keeps
                        // default.
                        PageSettings.SetDeviceLocalStorageValue("dialdirection", "youcallpbx");
                        applicationElement.AddAttribute("extensionchanged", "false");
                        ProgramManager.SettingsXML.AddElement(applicationElement);
                        ProgramManager.SettingsXML.Save(FileSettingsXMLPath);
                    }

                    settingsMissing = false;
                }
            }
            catch (Exception ex)
            {
                ReportException("LoadXMLFiles Setup SettingsXML", ex, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingSettings);
            }

            // Runs after the lock is released. CreateSettingsXML takes the same lock itself and
            // first deletes the file that could not be loaded.
            if (settingsMissing)
            {
                CreateSettingsXML(true);
            }
        }

        /// <summary>
        /// Builds a new Settings root containing Advanced with follow_pbx_status false, and
        /// Application with language Phone, dialdirection default and extensionchanged false, then
        /// saves it. When deleteOld is true, any existing file is removed first.
        /// </summary>
        public static void CreateSettingsXML(bool deleteOld)
        {
            Console.WriteLine("Create new settings XML");
            System.Threading.Monitor.Enter(WritingSettings);
            try
            {
                if (deleteOld)
                {
                    if (File.Exists(FileSettingsXMLPath))
                        File.Delete(FileSettingsXMLPath);
                }
                SettingsXML = new XMLElement("Settings");
                XMLElement advancedElement = new XMLElement("Advanced");
                advancedElement.AddAttribute("follow_pbx_status", "false");
                ProgramManager.SettingsXML.AddElement(advancedElement);

                XMLElement applicationElement = new XMLElement("Application");
                applicationElement.AddAttribute("language", "Phone");
                applicationElement.AddAttribute("dialdirection", "default");
                PageSettings.SetDeviceLocalStorageValue("dialdirection", "youcallpbx");
                applicationElement.AddAttribute("extensionchanged", "false");
                ProgramManager.SettingsXML.AddElement(applicationElement);
                ProgramManager.SettingsXML.Save(FileSettingsXMLPath);
            }
            catch (Exception ex)
            {
                // If saving fails, the user sees an error, and SettingsXML still holds the new
                // in-memory tree.
                ReportException("CreateSettingsXML", ex, true);
                MainHandler.ShowErrorMessage("CreateSettingsXML Failed", "Please contact technical support");
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingSettings);
            }
        }

        /// <summary>
        /// Copies the stored extensionchanged flag into doExtensionChanged, but only after Start
        /// has set Init and when the element and attribute exist; otherwise doExtensionChanged
        /// keeps its value.
        /// </summary>
        public static void LoadExtensionChangedXML()
        {
            try
            {
                if (Init && SettingsXML.HasElement("Application") && SettingsXML.Element("Application").HasAttribute("extensionchanged"))
                {
                    doExtensionChanged = SettingsXML.Element("Application").Attribute("extensionchanged").ValueAsBool();
                }
            }
            catch (Exception ex)
            {
                ReportException("LoadExtensionChangedXML", ex, true);
            }
        }

        public static void StopApplication(bool showLoadingScreen)
        {
            //Stop the event listener
            Console.WriteLine("StopApplication");

            // Both operands are plain bools, so & gives the same result as && here. The loading
            // screen is only shown once Start has run.
            if (Init & showLoadingScreen)
            {
                MainHandler.SetLoadingScreen(MainHandler.GetStringByKeyName("please_wait"));
                MainHandler.HideLoadingScreen(false);
            }

            // Only the flags are set here; no thread is stopped directly, and QueueToEvents clears
            // both flags again.
            Paused = true;
            Stopped = true;
        }

        public static void PrepareExtensionChanged()
        {
            // Marks the extension change in the settings, then shows the matching please-wait
            // screen.
            PageSettings.SetExtensionChangedXML(true);
            MainHandler.SetLoadingScreen(MainHandler.GetStringByKeyName("extension_changed_please_wait"));
            MainHandler.HideLoadingScreen(false);
        }

        /// <summary>
        /// Order of steps: the current web service is aborted and given the current credentials,
        /// delegates are dropped, in-memory content is reset, and settings and database are deleted
        /// and rebuilt. Only after all of that is the extension-changed marker cleared.
        /// </summary>
        public static void ResetForExtensionChanged()
        {
            try
            {
                // false reuses the current WebService instance instead of creating a new one.
                SetupWebServiceCreds(false);

                ClearAllDelegates();
                ResetContent();
                ResetAllFiles();

                PageSettings.SetExtensionChangedXML(false);
            }
            catch (Exception ex)
            {
                ReportException("ResetForExtensionChanged", ex, true);
            }
        }

        /// <summary>
        /// Sets the reload flags, resets everything for the new extension, allows the event thread
        /// again, and then opens a new session in the background.
        /// </summary>
        public static void StartExtensionChanged()
        {

            try
            {
                IsReloading = true;
                Connected = false;
                Paused = false;
                Stopped = false;

                ResetForExtensionChanged();

                preventQueueToEvents = false;

                CreateSessionSync();

            }
            catch (Exception ex)
            {
                ReportException("StartExtensionChanged", ex, true);
            }
        }

        /// <summary>
        /// Aborts any pending request, optionally replaces the service, then applies every
        /// connection setting again. With newWebService false and no existing service, the property
        /// writes throw and the exception is reported.
        /// </summary>
        public static void SetupWebServiceCreds(bool newWebService)
        {
            try
            {
                if (WebService != null)
                    WebService.Abort();

                if (newWebService)
                {
                    WebService = new wsService();
                }

                WebService.PreAuthenticate = true;

                WebService.EnableDecompression = true;

                // Timeout is in milliseconds, so 30000 is 30 seconds. A new CookieContainer drops
                // the cookies of any earlier session.
                WebService.Timeout = 30000;
                WebService.Url = WsUrl;
                WebService.AllowAutoRedirect = true;
                WebService.CookieContainer = new CookieContainer();
                WebService.Proxy = null;

                CredentialCache credentialCache = new CredentialCache();
                NetworkCredential credential = new NetworkCredential(HttpUsername, HttpPassword);
                // Basic credentials are registered for WsUrl only. An empty or malformed WsUrl
                // makes new Uri throw, which leaves Credentials unchanged.
                credentialCache.Add(new Uri(WebService.Url), "Basic", credential);

                WebService.Credentials = credentialCache;

                // Removing before adding keeps exactly one WebServiceDisposed subscription when
                // the same instance is set up more than once.
                WebService.Disposed -= WebServiceDisposed;
                WebService.Disposed += WebServiceDisposed;
            }
            catch (Exception ex)
            {
                ReportException("SetupWebServiceCreds", ex, true);
            }
        }

        public static string GetHostNameFromWsUrl()
        {
            string hostname = WsUrl.Replace(UrlLocation, "");

            string[] arr = hostname.Split(":");
            if (arr.Length > 1)
                return arr[1].Replace("//", "");
            else
                return "";
        }

        /// <summary>
        /// Start the application
        /// </summary>
        public static void Start()
        {

            // The first call also sets process-wide ServicePointManager values and creates the web
            // service; later calls keep the existing service and only set up handlers, pages and
            // the session again. In both branches the session is created on a background thread,
            // so Start returns before the session exists.
            if (!started)
            {
                Console.WriteLine("ProgramManager Start");

                // Allows up to 20 concurrent connections per host and drops connections that are
                // idle for 5000 ms.
                ServicePointManager.DefaultConnectionLimit = 20;
                ServicePointManager.UseNagleAlgorithm = true;
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.MaxServicePointIdleTime = 5000;

                SetupWebServiceCreds(true);
                ClearAllDelegates();
                InitHandlersAndPages();

                CreateSessionSync();
            }
            else
            {
                ClearAllDelegates();
                InitHandlersAndPages();

                CreateSessionSync();
            }
            // Setting started makes every later call take the second branch.
            started = true;
            Init = true;
            MainHandler.HideLoadingScreen(true);
        }

        /// <summary>
        /// Handlers are initialised before pages, and both come before LoadXMLFiles, which calls
        /// into MainHandler, PageSettings and PageCall; the saved local data is loaded last. Any
        /// exception stops the remaining steps and is reported.
        /// </summary>
        public static void InitHandlersAndPages()
        {
            Console.WriteLine("Init All Handlers and Pages");
            try
            {
                MainHandler.Init();
                SoftphoneHandler.Init();
                CallHandler.Init();
                ContactHandler.Init();
                QueueHandler.Init();
                DeviceHandler.Init();
                CallbackHandler.Init();
                MessageHandler.Init();
                VoicemailHandler.Init();

                PageCall.Init();
                PageCallLog.Init();
                PageQueues.Init();
                PageExtensions.Init();
                PageSettings.Init();
                PageDevices.Init();
                PageCallback.Init();
                PageMessages.Init();
                PageVoicemail.Init();

                LoadXMLFiles();

                LoadLocalLoadingThreads();
            }
            catch (Exception ex)
            {
                ReportException("InitHandlersAndPages", ex, true);
            }

        }

        /// <summary>
        /// Fills the handlers and settings pages from the local database and settings before any
        /// server data arrives; the first failure skips all later steps.
        /// </summary>
        private static void LoadLocalLoadingThreads()
        {
            try
            {
                SoftphoneHandler.Startup();
                ContactHandler.LoadSavedGroupsFromDB();
                ContactHandler.LoadSavedContactsFromDB(ContactHandler.ContactType.User);
                ContactHandler.LoadSavedContactsFromDB(ContactHandler.ContactType.Phonebook);
                CallHandler.LoadSavedCallLogsFromDB();
                CallHandler.LoadSavedDTMFNumber();
                QueueHandler.LoadSavedQueuesFromDB();
                MessageHandler.LoadConversationsFromDB();
                DeviceHandler.LoadSavedDevicesFromDB();
                PageSettings.UpdateSettingsExtension();
                PageSettings.UpdateSettingsApplication();
            }
            catch (Exception ex)
            {
                ReportException("LoadLocalLoadingThreads", ex, true);
            }
        }

        /// <summary>
        /// Only logs. SetupWebServiceCreds subscribes it at most once per instance.
        /// </summary>
        public static void WebServiceDisposed(object sender, EventArgs e)
        {
            Console.WriteLine("Webservice disposed");
        }

        public static void Reload()
        {
            // Ignores the request while a reload is in progress; ForcedReload goes ahead
            // regardless.
            if (!IsReloading)
                ForcedReload();
        }

        public static void ForcedReload()
        {
            try
            {
                // Resets the connection flags and marks every handler as needing new
                // subscriptions, then creates a session in the background. The loading screen is
                // hidden without waiting for that session.
                IsReloading = true;
                Connected = false;
                Paused = false;
                Stopped = false;
                preventQueueToEvents = false;
                ContactHandler.UsersNeedsSubscribing = true;
                ContactHandler.PhoneBookNeedsSubscribing = true;
                QueueHandler.NeedsSubscribing = true;
                DeviceHandler.DevicesNeedsSubscribing = true;
                CallbackHandler.CategoriesNeedsSubscribing = true;
                VoicemailHandler.VoicemailNeedsSubscribing = true;

                CreateSessionSync();
                MainHandler.HideLoadingScreen(true);
            }
            catch (Exception ex)
            {
                ReportException("ForcedReload", ex, true);
            }
        }

        public static void ResetContent()
        {
            try
            {
                // Clears the rights and every handler's data. Exceptions only go to the console,
                // and the first one skips the remaining resets.
                UserRights.ResetRights();
                ContactHandler.Reset(false, ContactHandler.ContactType.All, false, true);
                QueueHandler.Reset(false, false);
                CallHandler.Reset(false, true, true, false);
                DeviceHandler.Reset(false, false);
                CallbackHandler.ResetAll(false, false);
                MessageHandler.ResetAll(true, 0);
                VoicemailHandler.Reset(false, false);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[EXCEPTION] ResetContent " + ex.Message);
            }
        }

        public static void ResetAndReload()
        {
            // Schedules the reload through ThreadHandler instead of running it here.
            ThreadHandler.ScheduleReload(true);
        }

        /// <summary>
        /// Creates a WebSession object
        /// </summary>
        static private void CreateSessionSync()
        {
            // The session is requested on a new background thread, so this method returns at once.
            // Every exit, including the no-internet return, passes through the finally block,
            // which clears IsReloading and hides the loading bar.
            Thread myThread = ThreadHandler.CreateThread(() => {
                try
                {
                    // With no internet connection, the status is set and the attempt ends without
                    // scheduling a retry.
                    if (!MainHandler.ConnectedToInternet())
                    {
                        MainHandler.SetConnectionStatus(MainHandler.GetStringByKeyName("no_connection"));
                        return;
                    }

                    Console.WriteLine("Trying to create session SYNC");
                    MainHandler.SetConnectionStatus(MainHandler.GetStringByKeyName("trying"));
                    MainHandler.HideLoadingBar(false, false);

                    Console.WriteLine("create session request " + DateTime.UtcNow.ToString());

                    string pushString = MainHandler.FormatPushTokenSetting();
                    // The push token JSON is spliced in only when it is not empty. With token text
                    // T the payload is
                    // {"client_name":"mbx","device_token_setting":T,"language":"xx"}; without a
                    // token it is {"client_name":"mbx","language":"xx"}.
                    if (pushString != "")
                    {
                        pushString = ",\"device_token_setting\":" + pushString;
                    }

                    string settingsJson = "{\"client_name\":\"mbx\"" + pushString + ",\"language\":\"" + MainHandler.GetDeviceLanguage() + "\"}";
                    Console.WriteLine("settings " + settingsJson);
                    string session = WebService.create_session_version("1", settingsJson);
                    Console.WriteLine("Create session WS Done");
                    // Marked as registered as soon as the server call returns, before the session
                    // text is parsed.
                    PushTokenRegistered = true;

                    // SetupSession catches its own exceptions, so a malformed session still ends
                    // with the status shown as connected here.
                    SetupSession(session);


                    Console.WriteLine("Create session completed SYNC " + DateTime.UtcNow.ToString());
                    MainHandler.SetConnectionStatus(MainHandler.GetStringByKeyName("connected"));
                    System.Threading.Thread.Sleep(500);
                    MainHandler.HideConnectionBar(true);
                }
                catch (Exception ex)
                {
                    ReportException("CreateSession SYNC", ex, true);
                    MainHandler.SetConnectionStatus(MainHandler.GetStringByKeyName("no_connection"));
                    ExceptionHandler(ex);

                    //Try again in 3 seconds
                    System.Threading.Thread.Sleep(3000);
                    // The 3-second wait blocks this worker thread before
                    // ScheduleWebServiceReconnect queues the next attempt.
                    ThreadHandler.ScheduleWebServiceReconnect();
                }
                finally
                {
                    IsReloading = false;
                    MainHandler.HideLoadingBar(true, false);
                }
            });
            myThread.Start();
        }

        /// <summary>
        /// Creates a wsSession object based on the created session
        /// </summary>
        /// <param name="session">The created session</param>
        static private void SetupSession(string session)
        {
            // Order matters here. The session object and time offset come first, then statuses,
            // PBX parameters and rights, then WebSessionCreated. Only after that do the event
            // thread, server device download, download threads and subscriptions start, because
            // several of them check the rights set above.
            try
            {
                // Ticks are 100 ns units, so dividing by 10,000,000 gives whole seconds since
                // 1970; QueueToEvents compares against this timestamp.
                sessionLastUpdated = ((DateTime.UtcNow.Ticks - DateTime.Parse("01/01/1970 00:00:00").Ticks) / 10000000);
                Console.WriteLine(session);
                JsonValue json = JsonValue.Parse(session);
                WebSession = new wsSession(json);

                TimeSpan t = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0));
                // ServerTime is parsed as an int (0 if it cannot be read), and the local seconds
                // are subtracted from it. For example, server 1,700,000,010 and local
                // 1,700,000,000 give 10.
                LocalTimeDelay = ParseJsonValueToInt(ProgramManager.WebSession.ServerTime) - (int)t.TotalSeconds;

                ContactHandler.SaveStatusesFromJSON(json["statuses"]);
                if (json.ContainsKey("profile_status_mappings"))
                {
                    ContactHandler.SaveStatusMappingsFromJSON(json["profile_status_mappings"]);
                }
                else
                {
                    // Without profile_status_mappings, the mappings fall back to the plain
                    // statuses.
                    PageSettings.StatusMappings = PageSettings.Statuses;
                    PageSettings.StatusMappingsArray = PageSettings.StatusesArray;
                }

                if (json.ContainsKey("pbx_parameters"))
                {
                    var pbx_parameters = json["pbx_parameters"];
                    if (pbx_parameters.ContainsKey("hideallextensions"))
                    {
                        // Only the exact string true sets the flag and any other value clears it;
                        // a missing key keeps the previous value.
                        hideAllExtensions = (string)pbx_parameters["hideallextensions"] == "true" ? true : false;
                    }
                }

                #region Set user rights
                // Rights are cleared first and then rebuilt. With PBX major version 3 or higher
                // and user_rights present, each listed name is read; otherwise only queues_member
                // is granted.
                UserRights.ResetRights();
                if (WebSession.PbxVersionNumbers[0] >= 3 && json.ContainsKey("user_rights"))
                {
                    // The value is turned into text with ParseJsonValue and parsed again; rights
                    // are read only when the result is a JSON array.
                    JsonValue userRights = JsonValue.Parse(ProgramManager.ParseJsonValue(json["user_rights"]));
                    if (userRights.JsonType == JsonType.Array)
                    {
                        foreach (JsonValue jsonValueItem in userRights)
                        {
                            if (ProgramManager.ParseJsonValue(jsonValueItem) == "terminalrouting")
                            {
                                UserRights.SetRight(UserRights.Right.terminalrouting, true);
                            }

                            if (ProgramManager.ParseJsonValue(jsonValueItem) == "whitelist")
                            {
                                UserRights.SetRight(UserRights.Right.whitelist, true);
                            }

                            if (ProgramManager.ParseJsonValue(jsonValueItem) == "callback_case_user")
                            {
                                UserRights.SetRight(UserRights.Right.callback_case_user, true);
                            }

                            if (ProgramManager.ParseJsonValue(jsonValueItem) == "callback_case_admin")
                            {
                                UserRights.SetRight(UserRights.Right.callback_case_admin, true);
                            }

                            if (ProgramManager.ParseJsonValue(jsonValueItem) == "queues_member")
                            {
                                UserRights.SetRight(UserRights.Right.queues_member, true);
                            }

                            if (ProgramManager.ParseJsonValue(jsonValueItem) == "queues_update_members")
                            {
                                UserRights.SetRight(UserRights.Right.queues_update_members, true);
                            }

                            if (ProgramManager.ParseJsonValue(jsonValueItem) == "phonebook_view_pbx")
                            {
                                UserRights.SetRight(UserRights.Right.phonebook_view_pbx, true);
                            }

                            if (ProgramManager.ParseJsonValue(jsonValueItem) == "phonebook_use_own")
                            {
                                UserRights.SetRight(UserRights.Right.phonebook_use_own, true);
                            }

                            // chat and sms count only when WebSession.HasPbxVersion accepts 3.4.3.
                            if (ProgramManager.WebSession.HasPbxVersion(new int[] { 3, 4, 3 }))
                            {
                                if (ParseJsonValue(jsonValueItem) == "chat")
                                {
                                    UserRights.SetRight(UserRights.Right.chat, true);
                                }
                                if (ParseJsonValue(jsonValueItem) == "sms")
                                {
                                    UserRights.SetRight(UserRights.Right.sms, true);
                                }
                            }

                            // has_voicemail is applied inside the loop, so it takes effect only
                            // when the rights array has at least one item; it is then applied once
                            // per item with the same value.
                            if (json.ContainsKey("has_voicemail"))
                            {
                                UserRights.SetRight(UserRights.Right.voicemail, (bool)json["has_voicemail"]);
                            }
                            if (ParseJsonValue(jsonValueItem) == "contactcard_write_others")
                            {
                                UserRights.SetRight(UserRights.Right.contactcard_write_others, true);
                            }
                        }
                        try
                        {
                            PageExtensions.AdjustPhoneBookUIForRights();
                        }
                        catch (Exception ex)
                        {
                            ReportException("AdjustPhoneBookUIForRights", ex, true);
                        }
                    }
                }
                else
                {
                    UserRights.SetRight(UserRights.Right.queues_member, true);
                }
                // SetAllRightsDeep runs after the whole list has been read, so DisplayModules sees
                // the final set of rights.
                UserRights.SetAllRightsDeep();
                DisplayModules();
                #endregion

                if (CallbackHandler.CurrentFilter != null)
                {
                    // An existing callback filter is set back to the standard page size for the
                    // new session.
                    CallbackHandler.CurrentFilter.Limit = CallbackCaseFilter.StandardLimit;
                }

                if (WebSessionCreated != null)
                {
                    WebSessionCreated(json);
                }

                // When CreateSessionBeforeQueueToEvents is set, QueueToEvents creates another
                // session and returns early.
                QueueToEvents();

                SoftphoneHandler.DownloadServerDevice(true);

                StartLoadingThreads();

                SubscribeMyExtension();
            }
            catch (Exception ex)
            {
                ReportException("SetupSession", ex, true);
            }
        }

        /// <summary>
        /// Collects every subscription for the user's own extension on one SubscriptionFactory and
        /// sends them together at the end. The queue, device-profile and messaging subscriptions
        /// depend on the rights set in SetupSession.
        /// </summary>
        public static void SubscribeMyExtension()
        {
            try
            {
                SubscriptionFactory subscribe = new SubscriptionFactory();

                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.call_start, Extension);
                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.calllog_update, Extension);
                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.message_update, Extension);
                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.conversation_update, Extension);
                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.recordings_update, Extension);
                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.groups_update, Extension);

                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.calllog_update, Extension);
                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.exts_changed, Extension);
                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.pb_changed, Extension);

                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.ext_rights_changed, Extension);

                if (UserRights.GetRight(UserRights.Right.queues_member))
                {
                    subscribe.CreateSubscription(SubscriptionFactory.EventTypes.queues_changed, Extension);
                }

                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.devices_changed, Extension);

                if (UserRights.GetRight(UserRights.Right.terminalrouting))
                {
                    subscribe.CreateSubscription(SubscriptionFactory.EventTypes.device_profiles_changed, Extension);
                }

                if (UserRights.GetRight(UserRights.Right.chat) || UserRights.GetRight(UserRights.Right.sms))
                {
                    subscribe.CreateSubscription(SubscriptionFactory.EventTypes.conversation_update, Extension);
                    subscribe.CreateSubscription(SubscriptionFactory.EventTypes.message_update, Extension);
                }

                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.ext_status_mappings_update, Extension);
                // Adds one pbx_status_mappings_update subscription for each entry of
                // WebSession.PbxRights, keyed by that entry instead of by the extension.
                for (int i = 0; i < ProgramManager.WebSession.PbxRights.Length; i++)
                {
                    subscribe.CreateSubscription(SubscriptionFactory.EventTypes.pbx_status_mappings_update, WebSession.PbxRights[i]);
                }

                subscribe.CreateSubscription(SubscriptionFactory.EventTypes.voicemail_update, Extension);

                subscribe.SendSubscriptions();
            }
            catch (Exception ex)
            {
                ReportException("SubscribeMyExtension", ex, true);
            }
        }

        /// <summary>
        /// Three threads download in parallel: calls on the first; groups, contacts, queues and the
        /// phonebook on the second; callbacks, devices and messages on the third. A step that
        /// returns false is tried exactly once more, and the second result is ignored. Each thread
        /// shows the loading bar at its start and hides it in its finally block.
        /// </summary>
        public static void StartLoadingThreads()
        {
            try
            {
                Console.WriteLine("Start loading threads");
                Thread loadInThread1 = ThreadHandler.CreateThread(() => {
                    try
                    {
                        Console.WriteLine("[StartLoadingThread] - 1");
                        MainHandler.HideLoadingBar(false, false);

                        if (!CallHandler.DownloadActiveCalls())
                        {
                            Console.WriteLine("Something went wrong CallHandler.DownloadActiveCalls in StartLoadingThreads try again");
                            CallHandler.DownloadActiveCalls();
                        }
                        if (!CallHandler.LoadDTMFNumber())
                        {
                            Console.WriteLine("Something went wrong CallHandler.LoadDTMFNumber in StartLoadingThreads try again");
                            CallHandler.LoadDTMFNumber();
                        }

                        if (!CallHandler.DownloadCallLogs())
                        {
                            Console.WriteLine("Something went wrong CallHandler.DownloadCallLogs in StartLoadingThreads try again");
                            CallHandler.DownloadCallLogs();
                        }
                    }
                    catch (Exception ex)
                    {
                        ReportException("LoadingThread 1", ex, true);
                    }
                    finally
                    {
                        MainHandler.HideLoadingBar(true, false);
                    }
                });
                loadInThread1.Start();

                Thread loadInThread2 = ThreadHandler.CreateThread(() => {
                    try
                    {
                        Console.WriteLine("[StartLoadingThread] - 2");
                        MainHandler.HideLoadingBar(false, false);

                        if (!ContactHandler.DownloadGroups())
                        {
                            Console.WriteLine("Something went wrong ContactHandler.DownloadGroups in StartLoadingThreads try again");
                            ContactHandler.DownloadGroups();
                        }

                        // Captured before the user contacts are downloaded, so advanced settings
                        // are fetched only when MyContact already existed before this download.
                        bool myContactIsNull = ContactHandler.MyContact == null;

                        if (!ContactHandler.DownloadContactsAndSubscribe(ContactHandler.ContactType.User))
                        {
                            Console.WriteLine("Something went wrong ContactHandler.DownloadContactsAndSubscribe Userin StartLoadingThreads try again");
                            ContactHandler.DownloadContactsAndSubscribe(ContactHandler.ContactType.User);
                        }

                        if (!myContactIsNull)
                        {
                            if (!ContactHandler.DownloadMyAdvancedSettings())
                            {
                                Console.WriteLine("Something went wrong ContactHandler.DownloadMyAdvancedSettings in StartLoadingThreads try again");
                                ContactHandler.DownloadMyAdvancedSettings();
                            }
                            PageSettings.UpdateMyContact();
                        }

                        // Queues and the phonebook load after the user contacts, on the same
                        // thread.
                        if (UserRights.GetRight(UserRights.Right.queues_member))
                        {
                            if (!QueueHandler.DownloadAndSubscribe())
                            {
                                Console.WriteLine("Something went wrong QueueHandler.DownloadAndSubscribe in StartLoadingThreads try again");
                                QueueHandler.DownloadAndSubscribe();
                            }
                        }

                        if (!ContactHandler.DownloadContactsAndSubscribe(ContactHandler.ContactType.Phonebook))
                        {
                            Console.WriteLine("Something went wrong ContactHandler.DownloadContactsAndSubscribe Phonebook in StartLoadingThreads try again");
                            ContactHandler.DownloadContactsAndSubscribe(ContactHandler.ContactType.Phonebook);
                        }
                    }
                    catch (Exception ex)
                    {
                        ReportException("LoadingThread 2", ex, true);
                    }
                    finally
                    {
                        MainHandler.HideLoadingBar(true, false);
                    }
                });
                loadInThread2.Start();

                Thread loadInThread3 = ThreadHandler.CreateThread(() => {
                    try
                    {
                        Console.WriteLine("[StartLoadingThread] - 3");
                        MainHandler.HideLoadingBar(false, false);

                        if (UserRights.GetRight(UserRights.Right.callback_case_user))
                        {
                            if (!CallbackHandler.DownloadCategoriesAndSubscribe(null, true, false))
                            {
                                Console.WriteLine("Something went wrong CallbackHandler.DownloadCategoriesAndSubscribe in StartLoadingThreads try again");
                                CallbackHandler.DownloadCategoriesAndSubscribe(null, true, false);
                            }
                            if (!CallbackHandler.DownloadCases(true))
                            {
                                Console.WriteLine("Something went wrong CallbackHandler.DownloadCases in StartLoadingThreads try again");
                                CallbackHandler.DownloadCases(true);
                            }
                        }

                        if (!DeviceHandler.DownloadDevicesAndSubscribe())
                        {
                            Console.WriteLine("Something went wrong DeviceHandler.DownloadDevicesAndSubscribe in StartLoadingThreads try again");
                            DeviceHandler.DownloadDevicesAndSubscribe();
                        }

                        bool hasSms = UserRights.GetRight(UserRights.Right.sms);
                        bool hasChat = UserRights.GetRight(UserRights.Right.chat);

                        if (hasChat || hasSms)
                        {
                            // True when exactly one of chat and sms is granted: chat only or sms
                            // only gives true, and both give false.
                            bool onlyUndread = !(hasChat == hasSms);
                            if (!MessageHandler.DownloadConversations(false, onlyUndread, "", hasSms, true))
                            {
                                Console.WriteLine("Something went wrong MessageHandler.DownloadConversations in StartLoadingThreads try again");
                                MessageHandler.DownloadConversations(false, onlyUndread, "", hasSms, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ReportException("LoadingThread 3", ex, true);
                    }
                    finally
                    {
                        MainHandler.HideLoadingBar(true, false);
                    }
                });
                loadInThread3.Start();
            }
            catch (Exception ex)
            {
                ReportException("StartLoadingThreads", ex, true);
            }
        }

        /// <summary>
        /// Decides whether to start the event listener. A pending CreateSessionBeforeQueueToEvents
        /// creates a session instead, preventQueueToEvents blocks the start, and a missing or
        /// expired session schedules a reconnect.
        /// </summary>
        public static void QueueToEvents()
        {
            try
            {
                Console.WriteLine("QueueToEvents");
                if (CreateSessionBeforeQueueToEvents)
                {
                    Console.WriteLine("Doing CreateSessionBeforeQueueToEvents");
                    CreateSessionBeforeQueueToEvents = false;
                    CreateSessionSync();
                    return;
                }
                if (preventQueueToEvents)
                {
                    Console.WriteLine("Preventing queue to events");
                    return;
                }

                long currentTimestamp = ((DateTime.UtcNow.Ticks - DateTime.Parse("01/01/1970 00:00:00").Ticks) / 10000000);
                Console.WriteLine("**ep:" + (currentTimestamp - (sessionLastUpdated + sessionTimeoutLength)));
                // Trace with sessionTimeoutLength 40: with sessionLastUpdated 1000 and the current
                // time 1041, 1040 < 1041, so a reconnect is scheduled; at 1040 the session still
                // counts as alive. A sessionLastUpdated of 0 skips the age test.
                if (WebSession == null || string.IsNullOrEmpty(WebSession.Id) || (sessionLastUpdated != 0 && (sessionLastUpdated + sessionTimeoutLength) < currentTimestamp))
                {
                    Console.WriteLine("Session has probably timed out on server so make reload now instead of waiting 6-7 seconds for server to send restart message");
                    ThreadHandler.ScheduleWebServiceReconnect();
                    return;
                }

                Paused = false;
                Stopped = false;

                // When not connected, any previous listener is flagged stopped and replaced by a
                // new one; when Connected is true, nothing is started.
                if (!Connected && queueToEventThread != null)
                {
                    Console.WriteLine("QueueToEvents() 1");
                    queueToEventThread.Stopped = true;
                    Paused = false;
                    Stopped = false;
                    queueToEventThread = new EventThread();
                    queueToEventThread.Start();
                }
                else if (!Connected)
                {
                    Console.WriteLine("QueueToEvents() 2");
                    Paused = false;
                    Stopped = false;
                    queueToEventThread = new EventThread();
                    queueToEventThread.Start();
                }
            }
            catch (Exception ex)
            {
                ReportException("QueueToEvents", ex, true);
            }
        }
    }
}
