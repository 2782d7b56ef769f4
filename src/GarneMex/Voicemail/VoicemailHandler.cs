using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Net;
using System.Threading;
using Mono.Data.Sqlite;

namespace GarneMex.Voicemail {
    /// <summary>
    /// MessageMap, keyed by vm_unique_id, holds every known message. MessageList is the sorted
    /// view, rebuilt from the map on each payload. Both are rewritten only while WritingMessages is
    /// held.
    /// </summary>
    public abstract class VoicemailHandler
    {
        public List<VoicemailMessage> MessageList = new List<VoicemailMessage>();
        private Dictionary<string, VoicemailMessage> MessageMap = new Dictionary<string, VoicemailMessage>();
        public readonly object WritingMessages = new object();
        public bool PendingUpdate { get; private set; } = true;
        public bool VoicemailNeedsSubscribing;
        public bool PageIsActive = false;
        /// <summary>
        /// Every download asks for messages 0..vmLimit. The limit grows by pageSize, so requests go
        /// 30, 60, 90.
        /// </summary>
        private int vmLimit = pageSize;
        private const int pageSize = 30;

        public abstract void InitAbstract();
        public event EventHandler<int> VoicemailsChanged;
        public event EventHandler<ICollection<VoicemailMessage>> VoicemailsDeleted;

        public void Init()
        {
            this.InitAbstract();
        }

        public void GetMoreMessages()
        {
            // The whole range is fetched again, not just the next page. AlterMessages drops any id
            // missing from a payload, so the earlier messages must be included.
            this.vmLimit += pageSize;
            this.DownloadMessages(false);
        }

        private void UpdateList(VoicemailFilter filter)
        {
            // Per-group counter: the first message of a DateGroup gets InterGroupIndex 0. Three
            // "Today" messages get 0, 1, 2, newest first, because the filter sorts by Created
            // descending.
            Dictionary<string, int> groupIndexes = new Dictionary<string, int>();

            // The list is cleared and refilled in place, so callers hold WritingMessages while it
            // runs.
            MessageList.Clear();
            // Invoke the filter/selector
            List<VoicemailMessage> list = filter(MessageMap);
            foreach (VoicemailMessage vm in list)
            {
                string group = vm.DateGroup;

                if (groupIndexes.ContainsKey(group))
                    groupIndexes[group]++;
                else
                    groupIndexes[group] = 0;

                vm.InterGroupIndex = groupIndexes[group];
                this.MessageList.Add(vm);
            }
        }

        /**
        * Alters the handler's list of voicemail messages
        */
        public void AlterMessages(string json)
        {
            // The lock is taken before the try, so the finally only exits a lock that is actually
            // held.
            System.Threading.Monitor.Enter(WritingMessages);
            try
            {
                Console.WriteLine("AlterMessages");
                JsonValue parsed = JsonValue.Parse(json);
                if (parsed.ContainsKey("messages"))
                {
                    JsonValue jsonMessages = JsonValue.Parse(ProgramManager.ParseJsonValue(parsed["messages"]));
                    // Ids seen in this payload. Any map entry not among them counts as deleted, so
                    // each payload must be the full list up to vmLimit.
                    HashSet<string> GotList = new HashSet<string>();

                    // Parse messages in current payload
                    foreach (JsonValue val in jsonMessages)
                    {
                        string id = ProgramManager.ParseJsonValue(val["vm_unique_id"]);
                        GotList.Add(id);
                        // If an id repeats within one payload, the later entry updates the message
                        // created by the earlier one.
                        if (this.MessageMap.ContainsKey(id))
                        {
                            // Update existing Voicemail
                            this.MessageMap[id].UpdateInfo(val);
                        }
                        else
                        {
                            // Create new Voicemail and add it to map
                            VoicemailMessage vm = new VoicemailMessage(val);
                            this.MessageMap.Add(id, vm);
                        }
                    }

                    // Go through mapping and remove any removed voicemails!
                    List<VoicemailMessage> rem = new List<VoicemailMessage>();
                    // The keys are copied first because entries are removed during the loop.
                    // Removing while enumerating the live key collection throws.
                    foreach (string id in this.MessageMap.Keys.ToList())
                    {
                        if (!GotList.Contains(id))
                        {
                            rem.Add(this.MessageMap[id]);
                            this.MessageMap.Remove(id);
                        }
                    }

                    // Invoke UpdateList with the filter/selector
                    VoicemailFilter filter = (vms) => vms.Select((KeyValuePair<string, VoicemailMessage> kv) => kv.Value).OrderByDescending((VoicemailMessage vm) => vm.Created).ToList();
                    this.UpdateList(filter);
                    // "Load more" is shown only when the server filled the whole limit. For
                    // example, a limit of 60 with 45 messages hides it.
                    if (this.MessageMap.Count < this.vmLimit) ProgramManager.PageVoicemail.ShowLoadMoreButtonAbstract(false);
                    else ProgramManager.PageVoicemail.ShowLoadMoreButtonAbstract(true);

                    // Both events are raised while the lock is still held.
                    if (rem.Count > 0) this.VoicemailsDeleted?.Invoke(this, rem);

                    // The count is the number of distinct ids in this payload.
                    this.VoicemailsChanged?.Invoke(this, GotList.Count);
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("Voicemail WritingMessages", ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingMessages);
            }
        }

        /*
         *  Functions that we use to mark messages as 
         *  unread/read/delete
         */

        public void MarkAsRead(VoicemailMessage vm)
        {
            ProgramManager.WebService.Beginset_voicemail_message_status(vm.UniqueId, "read", null, null);
        }
        public void MarkAsUnread(VoicemailMessage vm)
        {
            ProgramManager.WebService.Beginset_voicemail_message_status(vm.UniqueId, "unread", null, null);
        }
        public void DeleteVoicemail(VoicemailMessage vm, AsyncCallback callback = null)
        {
            ProgramManager.WebService.Beginset_voicemail_message_status(vm.UniqueId, "todelete", callback, null);
        }

        /// <summary>
        /// No lock is taken here. Unknown ids return false and are not added.
        /// </summary>
        public bool UpdateMessage(JsonValue json)
        {
            if (MessageMap.TryGetValue(ProgramManager.ParseJsonValue(json["vm_unique_id"]), out VoicemailMessage vm))
            {
                vm.UpdateInfo(json);
                return true;
            }
            return false;
        }

        /**
        * Resets local voicemail messages. IF downloadNewData is true it will be fetched from the server
        */
        public void Reset(bool soft, bool downloadNewData)
        {
      // Only hard resets should reset the list. Because its confusing for the user
      if (!soft)
            {
                // A soft reset leaves the current list on screen until the next payload replaces
                // it.
                System.Threading.Monitor.Enter(WritingMessages);
                try
                {
                    this.MessageList.Clear();
                    this.MessageMap.Clear();
                    this.VoicemailsChanged?.Invoke(this, 0);

                    // Marks the list as needing a fresh download.
                    PendingUpdate = true;
                }
                catch (Exception ex)
                {
                    ProgramManager.ReportException("VoicemailHandler:Reset", ex);
                }
                finally
                {
                    System.Threading.Monitor.Exit(WritingMessages);
                }
            }

            // The download runs for soft resets too.
            if (downloadNewData)
                ProgramManager.VoicemailHandler.DownloadMessages(soft);
        }

        public void OnUpdateEvent()
        {
            // While the page is inactive, only the need to refresh is recorded.
            if (!PageIsActive)
            {
                PendingUpdate = true;
                return;
            }
            DownloadMessages(true);
        }

        /**
        * Download messages from the server
        */
        public bool DownloadMessages(bool update)
        {
            bool success = false;
            try
            {
                // The call returns at once. success means the request was started, not that
                // messages arrived. The result is handled in the callback.
                ProgramManager.WebService.Beginget_voicemail_messages(0, this.vmLimit, (IAsyncResult ar) =>
                {
                    try
                    {
                        Console.WriteLine("get_messagesCompleted");
                        // Cleared as soon as any response arrives, including an error response.
                        PendingUpdate = false;

                        String response = ProgramManager.WebService.Endget_voicemail_messages(ar);
                        if (response != null)
                        {
                            Console.WriteLine(response);
                            JsonValue jRes = JsonValue.Parse(response);
                            // An error arrives as an object with "error". Otherwise the response
                            // is a bare array, wrapped as {"messages": ...} for AlterMessages.
                            if (jRes.JsonType == JsonType.Object && jRes.ContainsKey("error"))
                            {
                                String error = ProgramManager.ParseJsonValue(jRes["error"]);
                                Console.WriteLine(error);
                                ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_activate_profile"), error);
                            }
                            else
                            {
                                this.AlterMessages("{\"messages\":" + response + "}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProgramManager.ReportException("get_messagesCompleted", ex);
                    }
                    finally
                    {
                        // In the finally, so error responses and exceptions also hide the bar.
                        ProgramManager.MainHandler.HideLoadingBar();
                    }
                }, null);
                success = true;
            }
            catch (WebException ex) { success = false; ProgramManager.ReportException("VoicemailHandler->DownloadMessages", ex); }
            catch (Exception ex) { success = false; ProgramManager.ReportException("VoicemailHandler->DownloadMessages", ex); }

      return success;
        }
    }

    public class VoicemailMessage
    {
        public string UniqueId;
        public string Duration;
        public string CallerNum;
        public string CallerName;
        public Callback.Attachment AudioFile;
        public int Created;
        public string DateGroup;
        public int InterGroupIndex;

        // For the UiAdapter
        public event InvalidateDelegate InvalidateEvent;
        private string jsonString;

        public string DateAsString() {
            return ProgramManager.DateFormatter.SmartFormat(Created);
        }

        public VoicemailMessage(JsonValue json)
        {
            this.UpdateInfo(json);
        }

        public void UpdateInfo(JsonValue json)
        {
            try
            {
                string j = ProgramManager.ParseJsonValue(json);
                // A payload identical to the last one is skipped, so InvalidateEvent fires only on
                // a change.
                if (jsonString != null && jsonString == j) return;
                jsonString = j;
                Console.WriteLine("json::: " + json.ToString());
                this.UniqueId = ProgramManager.ParseJsonValue(json["vm_unique_id"]);
                this.Duration = ProgramManager.ParseJsonValue(json["duration"]);
                this.CallerNum = ProgramManager.ParseJsonValue(json["caller_num"]);
                this.AudioFile = new Callback.Attachment((JsonObject)json["audio_file"]);
                this._status = ProgramManager.ParseJsonValue(json["status"]);
                this.Created = ProgramManager.ParseJsonValueToInt(json["created"]);
                // The name is resolved here and is refreshed only when this message's JSON
                // changes.
                this.CallerName = this.GetContactName(CallerNum);

                DateTime epoch = ProgramManager.DateFormatter.TimestampToDateTime(Created);
                // Dates are compared with the local date. Other years show month-day plus year,
                // for example "March 5, 2021" under en-US. Today and yesterday use localized
                // labels.
                if (epoch.Year != DateTime.Today.Year)
                    this.DateGroup = epoch.ToString("m") + ", " + epoch.Year;
                else if (epoch.Date == DateTime.Today.Date)
                    this.DateGroup = ProgramManager.MainHandler.GetStringByKeyName("Today");
                else if (epoch.Date == DateTime.Today.Date.AddDays(-1))
                    this.DateGroup = ProgramManager.MainHandler.GetStringByKeyName("Yesterday");
                else
                    this.DateGroup = epoch.ToString("m");

                InvalidateEvent?.Invoke(null);
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("VoicemailMessage UpdateInfo", ex);
            }
        }

        private string GetContactName(string callerNumber)
        {
            Contacts.Contact contact;
            Contacts.PhoneContact phoneContact;
            ProgramManager.ContactHandler.GetContactByNumber(callerNumber, out contact, out phoneContact);

            // A phone-contact match wins over a contact match. No match gives an empty string.
            if (phoneContact != null) return phoneContact.DisplayName;
            if (contact != null) return contact.Name;
            return "";
        }

        private string _status;
        public string Status
        {
            get { return _status; }
            // Changing the status locally raises InvalidateEvent. It does not contact the server.
            set { _status = value; InvalidateEvent?.Invoke(null); }
        }
    }

    public abstract class PageVoicemail
    {
        public abstract void InitAbstract();
        /// <summary>
        /// Called from AlterMessages inside the download callback, with WritingMessages held.
        /// </summary>
        public abstract void ShowLoadMoreButtonAbstract(bool show);
        public void Init()
        {
            this.InitAbstract();
        }
    }
}
