/*
 * Abstract base for the platform handler. Platform subclasses supply UI and device queries through
 * the abstract methods, and this class provides the shared logic: start-up and authorization,
 * which InitApplication routes to not-authorized, provisioning or direct initialization;
 * registering and removing the push token through the web service; storing contact photos as files
 * in subfolders of ImageFolderPath; and key/value storage in the SQLite table persistent_data.
 * Several methods act through ProgramManager's static state and handlers instead of fields of this
 * class.
 */
using System;
using System.IO;
using System.Json;
using System.Net;
using System.Net.Security;
using Mono.Data.Sqlite;
using GarneMex.Contacts;

namespace GarneMex
{
    public abstract class MainHandler
    {
        public MainHandler()
        {
            // The page order is set up when the handler is constructed, before Run or
            // InitApplication is called on it.
            ProgramManager.SetupPageOrder();
        }

        #region Abstract methods
        public abstract void Run(MainHandlerDelegate del);
        public abstract void DoConnectionStuff();
        public abstract bool ConnectedToInternet();
        public abstract void NotAuthorizedAbstract();
        public abstract void HideLoadingScreen(bool trueorfalse);
        public abstract void HideConnectionBar(bool trueorfalse);
        public abstract void SetConnectionStatus(string status);
        public abstract string GetDeviceID();
        public abstract string GetDeviceType();
        public abstract string GetDeviceModel();
        public abstract string GetOSId();
        public abstract string GetOSVersion();
        public abstract string GetAppVersion();
        public abstract string GetIsDeveloper();
        public abstract string GetAppVariant();
        public abstract string GetDeviceLanguage();
        public abstract string GetCountryCode();
        public abstract void SetLoadingScreenAbstract(string message);
        public abstract string GetStringByKeyName(string key_name);
        public abstract void InitApplicationAbstract();
        public abstract void RestartAppAbstract();
        public abstract void HideLoadingBar(bool isItTrue = false, bool forced = false);
        public abstract void ShowErrorMessage(string title, string message);
        public abstract void ShowPageInMenu(ProgramManager.PageType page, bool show);
        public abstract void ReportException(string functionName, Exception ex, bool toInsights = true);
        public abstract byte[] base64stringToByteArray(string base64data);
        public abstract void FlashInfo(string text, double duration);
        #endregion

        public void Init()
        {
        }

        /// <summary>
        /// Completion callback for Beginupdate_device_push_token. The result is passed through
        /// ParseJsonValue and then parsed. An object with an error key shows a localized error. Any
        /// other reply sets PushTokenRegistered, which makes FormatPushTokenSetting return "" from
        /// then on so the token is not sent again. A null result leaves the flag unchanged.
        /// </summary>
        public void update_device_push_tokenCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("update_device_push_tokenCompleted");
                // check the returned value for errors
                string wsres_s = ProgramManager.WebService.Endupdate_device_push_token(ar);

                if (wsres_s != null)
                {
                    JsonValue wsres = JsonValue.Parse(ProgramManager.ParseJsonValue(wsres_s));

                    if (wsres.JsonType == JsonType.Object && wsres.ContainsKey("error"))
                    {
                        string msg = ProgramManager.ParseJsonValue(wsres["error"]);
                        Console.WriteLine(msg);

                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_update_push_token"), msg);
                    }
                    else
                    {
                        // all is ok
                        ProgramManager.PushTokenRegistered = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("update_device_push_tokenCompleted", ex, true);
            }
        }

        public void Connected()
        {
            HideLoadingScreen(true);
        }

        /// <summary>
        /// The popup refresh has its own catch, so a failure there does not prevent the phone
        /// contacts from being reloaded.
        /// </summary>
        public void MakeNecessaryUpdates()
        {
            Console.WriteLine("MakeNecessaryUpdates");
            try
            {
                if (ProgramManager.PageCallLog.callLogInPopup != null)
                {
                    try
                    {
                        ProgramManager.PageCallLog.UpdateThePopup(ProgramManager.PageCallLog.callLogInPopup);
                    }
                    catch
                    {
                        Console.WriteLine("Failed to update the call log update");
                    }
                }

                ProgramManager.PageExtensions.ReloadPhoneContactsAbstract();
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("MakeNecessaryUpdates", ex, true);
            }
        }

        /// <summary>
        /// Loads stored credentials and then chooses a path. Missing login credentials schedule the
        /// not-authorized flow. Missing HTTP credentials or web service URL start provisioning,
        /// which calls InitApplicationAbstract itself once it finishes. Otherwise the platform
        /// initialization runs directly. Exceptions are reported, not rethrown.
        /// </summary>
        public void InitApplication()
        {
            Console.WriteLine("Running core InitApplication");

            try
            {
                // accept only certificates without policy errors
                ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };

                ProgramManager.LoadAuthentication();
                ProgramManager.LoadHttpAuthentication();
                ProgramManager.LoadExtensionChangedXML();

                // Set by LoadExtensionChangedXML, so it must be loaded before this check.
                if (ProgramManager.doExtensionChanged)
                {
                    // extension changed, must clear settings and cache
                    ProgramManager.ResetForExtensionChanged();
                    ProgramManager.CreateSessionBeforeQueueToEvents = true;
                }

                if (string.IsNullOrEmpty(ProgramManager.LoginExtension) || string.IsNullOrEmpty(ProgramManager.Password))
                {
                    ProgramManager.ThreadHandler.ScheduleNotAuthorized();
                }
                else if (string.IsNullOrEmpty(ProgramManager.HttpPassword) ||
                    string.IsNullOrEmpty(ProgramManager.HttpUsername) ||
                    string.IsNullOrEmpty(ProgramManager.WsUrl))
                {
                    // we need to do provisioning
                    Provisioning prov = new Provisioning();
                    // Outcomes of provisioning: "success" continues initialization. A message
                    // containing "Connection Error" reloads the stored HTTP credentials and
                    // continues anyway. Any other message is shown on the loading screen and the
                    // not-authorized flow is scheduled.
                    prov.ProvisioningDone += new ProvisioningHandler(delegate (string message)
                    {
                        if (message == "success")
                        {
                            ProgramManager.MainHandler.SetLoadingScreen(ProgramManager.MainHandler.GetStringByKeyName("success"));
                            InitApplicationAbstract();
                        }
                        else if (message.Contains("Connection Error"))
                        {
                            ProgramManager.MainHandler.SetLoadingScreen(ProgramManager.MainHandler.GetStringByKeyName("no_connection"));
                            ProgramManager.LoadHttpAuthentication();
                            InitApplicationAbstract();
                        }
                        else
                        {
                            ProgramManager.MainHandler.SetLoadingScreen(message);
                            ProgramManager.ThreadHandler.ScheduleNotAuthorized();
                        }
                    });
                    ProgramManager.MainHandler.SetLoadingScreen(ProgramManager.MainHandler.GetStringByKeyName("authorizing"));
                    // The handler is attached before Start so the outcome is received even if
                    // Start reports it at once.
                    prov.Start(ProgramManager.LoginExtension, ProgramManager.Password);
                }
                else
                {
                    InitApplicationAbstract();
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("InitApplication", ex, true);
            }
        }

        public void SetLoadingScreen(string message)
        {
            SetLoadingScreenAbstract(message);
        }

        /// <summary>
        /// Tears the session down in order: removes the push token on the server, stops the
        /// softphone, marks the program paused and stopped, clears the stored credentials, then
        /// runs the platform hook.
        /// </summary>
        public void NotAuthorized()
        {
            RemovePushTokens();
            ProgramManager.SoftphoneHandler.Stop();
            ProgramManager.Paused = true;
            ProgramManager.Stopped = true;
            ProgramManager.ClearAuthentication();
            NotAuthorizedAbstract();
        }

        /// <summary>
        /// Returns "" when the token is already registered or there is no token, and
        /// UpdateDevicePushToken treats "" as nothing to send. Otherwise the values are joined into
        /// a JSON object, for example {"token":"abc", "os_id":"…", … ,"fcm":"yes"}.
        /// </summary>
        public string FormatPushTokenSetting()
        {
            if (ProgramManager.PushTokenRegistered || ProgramManager.PushToken == null || ProgramManager.PushToken == "")
            {
                return "";
            }

            string push = "{\"token\":\"" + ProgramManager.PushToken + "\", " +
            "\"os_id\":\"" + GetOSId() + "\"," +
            "\"os_version\":\"" + GetOSVersion() + "\"," +
            "\"app_id\":\"" + GetDeviceID() + "\"," +
            "\"app_version\":\"" + GetAppVersion() + "\"," +
            "\"variant\":\"" + GetAppVariant() + "\"," +
            "\"is_dev\":\"" + GetIsDeveloper() + "\"," +
            "\"device_language\":\"" + GetDeviceLanguage() + "\"" +
            ",\"fcm\":\"yes\"}";

            return push;
        }

        public void UpdateDevicePushToken()
        {
            string push = FormatPushTokenSetting();

            if (push != "")
            {
                ProgramManager.WebService.Beginupdate_device_push_token(push,
                    new AsyncCallback(update_device_push_tokenCompleted), null);
            }
        }

        /// <summary>
        /// Writes a photo only for a contact that ContactHandler returns for the name. An ID
        /// starting with "extension" selects the userphoto folder and any other selects
        /// phonebookphoto. The name is used as the file name inside that folder.
        /// </summary>
        public void SaveContactPhoto(string name, string base64data)
        {
            Contact ph = ProgramManager.ContactHandler.GetContactWithPhoto(name);

            if (ph != null)
            {
                ImageFolder Folder = ph.ID.StartsWith("extension") ? ImageFolder.userphoto : ImageFolder.phonebookphoto;

                // the base folder
                string baseFolder = Path.Combine(ProgramManager.ImageFolderPath, Folder.ToString());
                // the person file
                string folderPath = Path.Combine(baseFolder, name);

                // Rejects names that resolve outside the folder, such as "../x".
                if (!IsInsideFolder(baseFolder, folderPath))
                {
                    Console.WriteLine("Ignoring contact photo with invalid name");
                    return;
                }

                // get the data
                byte[] bitmapData = base64stringToByteArray(base64data);

                if (System.IO.File.Exists(folderPath))
                {
                    // The old file is deleted first because FileMode.CreateNew throws if the file
                    // already exists.
                    DeleteImage(Folder, name);
                }

                // write the file
                using (var fs = new FileStream(folderPath, FileMode.CreateNew, FileAccess.Write))
                {
                    fs.Write(bitmapData, 0, bitmapData.Length);
                    ph.NotifyChange();
                }

                ListAllFilesForDebug();
            }
        }

        public enum ImageFolder { userphoto, phonebookphoto }

        /// <summary>
        /// Compares full paths. The separator is appended to the base so that a sibling such as
        /// "/img/userphotoX" does not match "/img/userphoto". For example, base "/img/userphoto"
        /// and name "../phonebookphoto/a" resolve to "/img/phonebookphoto/a", which does not start
        /// with "/img/userphoto/", so the result is false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string baseFull = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies the same containment check as SaveContactPhoto and does nothing when the file is
        /// missing.
        /// </summary>
        public void DeleteImage(ImageFolder folder, string name)
        {
            Console.WriteLine("DeleteImage");
            // the base folder
            string baseFolder = Path.Combine(ProgramManager.ImageFolderPath, folder.ToString());

            // the person file
            string folderPath = Path.Combine(baseFolder, name);

            // delete the file
            if (IsInsideFolder(baseFolder, folderPath) && System.IO.File.Exists(folderPath))
            {
                System.IO.File.Delete(folderPath);
                Console.WriteLine("DELETE FILE " + folderPath);
            }

            ListAllFilesForDebug();
        }

        public void ClearImageFolder(ImageFolder folder)
        {
            Console.WriteLine("ClearImageFolder");
            // the base folder
            string folderPath = Path.Combine(ProgramManager.ImageFolderPath, folder.ToString());

            DirectoryInfo di = new DirectoryInfo(folderPath);

            // GetFiles lists only files directly in the folder, so subfolders are left in place;
            // it throws if the folder does not exist.
            foreach (FileInfo fi in di.GetFiles())
            {
                // delete all
                fi.Delete();
                Console.WriteLine("DELETE FILE " + fi.FullName);
            }

            ListAllFilesForDebug();
        }

        /// <summary>
        /// Builds the same path as SaveContactPhoto for the given folder and name.
        /// </summary>
        public bool ImageExists(ImageFolder folder, string name)
        {
            // the base folder
            string folderPath = Path.Combine(ProgramManager.ImageFolderPath, folder.ToString());
            // the person file
            folderPath = Path.Combine(folderPath, name);

            return System.IO.File.Exists(folderPath);
        }

        public string GetImageFullPath(ImageFolder folder, string name)
        {
            // the base folder
            string folderPath = Path.Combine(ProgramManager.ImageFolderPath, folder.ToString());
            // the person file
            folderPath = Path.Combine(folderPath, name);

            return folderPath;
        }

        /// <summary>
        /// Prints every file in both photo folders to the console.
        /// </summary>
        public void ListAllFilesForDebug()
        {
            Console.WriteLine("ListAllFilesForDebug");
            // the base folder
            string folderPath = Path.Combine(ProgramManager.ImageFolderPath, ImageFolder.userphoto.ToString());

            DirectoryInfo di = new DirectoryInfo(folderPath);

            foreach (FileInfo fi in di.GetFiles())
            {
                Console.WriteLine(fi.FullName);
            }

            folderPath = Path.Combine(ProgramManager.ImageFolderPath, ImageFolder.phonebookphoto.ToString());

            di = new DirectoryInfo(folderPath);

            foreach (FileInfo fi in di.GetFiles())
            {
                Console.WriteLine(fi.FullName);
            }
        }

        /// <summary>
        /// With a push token, the work is queued on ThreadHandler because RemovePushTokens makes a
        /// synchronous web call. The not-authorized flow is scheduled only if the removal
        /// succeeded, and the loading bar is reset in finally. Without a token, the flow is
        /// scheduled at once.
        /// </summary>
        public void SwitchUser()
        {
            if (!string.IsNullOrEmpty(ProgramManager.PushToken))
            {
                // --------------------------
                // A pushtoken existed, and we removed it, start un-authorized process
                // --------------------------
                ProgramManager.ThreadHandler.QueueAction(new Action(delegate ()
                {
                    try
                    {
                        ProgramManager.MainHandler.HideLoadingBar(false, false);

                        if (RemovePushTokens())
                        {
                            ProgramManager.SoftphoneHandler.Stop();
                            ProgramManager.ThreadHandler.ScheduleNotAuthorized();
                        }
                    }
                    catch (Exception ex)
                    {
                        ProgramManager.ReportException("SwitchUser", ex, true);
                    }
                    finally
                    {
                        ProgramManager.MainHandler.HideLoadingBar(true, false);
                    }
                }));
            }
            else
            {
                // ------------------------
                // NO pushtoken was found in the settings, start un-authorized process
                // ------------------------
                ProgramManager.ThreadHandler.ScheduleNotAuthorized();
            }
        }

        /// <summary>
        /// Returns true when there is no token or the server's reply has no error key. On success
        /// it clears the token and its registered flag and stops the push API. It returns false on
        /// an error reply or on any exception.
        /// </summary>
        public bool RemovePushTokens()
        {
            try
            {
                // removed the used push token for this device
                if (!string.IsNullOrEmpty(ProgramManager.PushToken))
                {
                    string remove = "{\"token\":\"" + ProgramManager.PushToken + "\"," +
                    "\"os_id\":\"" + GetOSId() + "\"," +
                    "\"app_id\":\"" + GetDeviceID() + "\"}";

                    string removePush_s = ProgramManager.WebService.delete_device_push_token(remove);

                    JsonValue remReply = JsonValue.Parse(removePush_s);

                    if (!remReply.ContainsKey("error"))
                    {
                        ProgramManager.PushToken = null;
                        ProgramManager.PushTokenRegistered = false;

                        ProgramManager.SoftphoneHandler.StopPushapi();
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("RemovePushTokens", ex, true);
            }
            return false;
        }

        /// <summary>
        /// Uses INSERT OR REPLACE, so a row that conflicts with an existing one replaces it. A null
        /// key or value is stored as "". A passed connection is closed and disposed in finally just
        /// like one created here, so the caller cannot reuse it afterwards.
        /// </summary>
        public void SetPersistentData(string key, string val, SqliteConnection db = null)
        {
            if (db == null)
            {
                db = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
            }
            db.OpenAsync();

            try
            {
                using (SqliteCommand cmd1 = db.CreateCommand())
                {
                    cmd1.CommandText = "INSERT OR REPLACE INTO persistent_data(the_key, the_value) VALUES(@key, @value)";
                    cmd1.Parameters.AddWithValue("@key", key ?? "");
                    cmd1.Parameters.AddWithValue("@value", val ?? "");
                    cmd1.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("SetPersistentData Exception", ex, true);
            }
            finally
            {
                db.Close();
                db.Dispose();
            }
        }
        /// <summary>
        /// Returns the value of the first matching row as a string, or null when no row matches or
        /// the query fails. Like the setter, it closes and disposes the connection.
        /// </summary>
        public string GetPersistentData(string key, SqliteConnection db = null)
        {
            string theData = null;

            if (db == null)
            {
                db = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
            }
            db.OpenAsync();

            try
            {
                using (SqliteCommand cmd1 = db.CreateCommand())
                {
                    cmd1.CommandText = "SELECT the_key, the_value from persistent_data WHERE the_key = @key";
                    cmd1.Parameters.AddWithValue("@key", key ?? "");

                    SqliteDataReader reader = cmd1.ExecuteReader();
                    if (reader.Read())
                    {
                        theData = reader["the_value"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("SetPersistentData Exception", ex, true);
            }
            finally
            {
                db.Close();
                db.Dispose();
            }

            return theData;
        }
        /// <summary>
        /// Removes rows with the given key; a null key is treated as "". It closes and disposes the
        /// connection like the other accessors.
        /// </summary>
        public void DeletePersistentData(string key, SqliteConnection db = null)
        {
            if (db == null)
            {
                db = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
            }
            db.OpenAsync();

            try
            {
                using (SqliteCommand cmd1 = db.CreateCommand())
                {
                    cmd1.CommandText = "DELETE FROM persistent_data WHERE the_key = @key";
                    cmd1.Parameters.AddWithValue("@key", key ?? "");
                    cmd1.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("SetPersistentData Exception", ex, true);
            }
            finally
            {
                db.Close();
                db.Dispose();
            }
        }
    }
}
