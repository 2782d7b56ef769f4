/*
 * Keeps the user's live calls and call history in step between a web service, a local SQLite
 * database and screen hooks that subclasses supply. Call logs are fetched incrementally, using two
 * epochs stored in persistent_data. They are merged into CallLogs and CallLogsMap while the
 * WritingToCallLogs monitor is held, written to the calllog table in one transaction, and trimmed
 * by cleanupCallLog. Active calls arrive as JSON through HandleCallInfo, live in ActiveCalls and
 * ActiveCallsDic, and leave through TerminateCall; screen updates are posted with MainHandler.Run.
 * Dialing goes through ProcessDialDirectionAndCall, which picks a softphone, hold-then-dial,
 * service preload, DTMF or plain call, while transfer state sits in ProgramManager.InTransferMode
 * and AttendedCall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Json;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Mono.Data.Sqlite;

namespace GarneMex.Calls
{
	/// <summary>
	/// Base class for call handling; a platform subclass implements the abstract members that draw
	/// calls, toggle icons and place calls. The shared logic here calls those members either
	/// directly or through MainHandler.Run when they touch the screen.
	/// </summary>
	public abstract class CallHandler
	{
        /// <summary>
        /// Monitor object taken by every method that changes CallLogs, CallLogsMap or the calllog
        /// table. Monitors are reentrant, so a thread that already holds it can call into another
        /// method that enters it again.
        /// </summary>
        public readonly object WritingToCallLogs = new object();
		/// <summary>
		/// Call history in display order, holding the same CallLog objects as CallLogsMap. Every
		/// add and remove in this class updates both, so the two collections keep the same set of
		/// CallIds.
		/// </summary>
		public List<CallLog> CallLogs = new List<CallLog>();
        /// <summary>
        /// Call history keyed by CallId. Used to skip duplicates, to find a log whose state has
        /// changed, and to look up the object to remove from CallLogs.
        /// </summary>
        public Dictionary<String, CallLog> CallLogsMap = new Dictionary<String, CallLog>();
		/// <summary>
		/// Ordered list of live calls. Writers lock the list itself; readers copy it with ToList
		/// under the same lock and iterate the copy.
		/// </summary>
		public List<WebCall> ActiveCalls = new List<WebCall>();
        /// <summary>
        /// Live calls keyed by call id. Writers lock the dictionary itself, and HandleCallInfo and
        /// TerminateCall also hold HandleCallsLock around their check-then-modify steps.
        /// </summary>
        public Dictionary<String, WebCall> ActiveCallsDic = new Dictionary<string, WebCall>();
		public Thread clUpdate;
		/// <summary>
		/// Number used for DTMF dialing when there is no internet. It is loaded from the service or
		/// from the settings XML, and an empty value disables the DTMF branch in
		/// ProcessDialDirectionAndCall.
		/// </summary>
		public string DTMFNumber = "";
		/// <summary>
		/// Key into DeviceHandler.DevicesMap for the device that answers a pickup. When it is null
		/// or not found, the pickup is sent with an empty device name and shown as "All devices".
		/// </summary>
		public string PickupDevice;
		/// <summary>
		/// Non-null while a preload thread is running. PreloadCallThread refuses to start another
		/// until the thread's finally block sets it back to null.
		/// </summary>
		private Thread preloadCall;
        /// <summary>
        /// Id of the call that was put on hold so another number could be dialed. HandleCallInfo
        /// watches for this id to reach the "hold" state and then dials HoldResponseNumber.
        /// </summary>
        private string HoldResponseID = "";
        /// <summary>
        /// Other party number of the call that was put on hold for hold-then-dial.
        /// </summary>
        private string HoldResponseOtherPart = "";
        /// <summary>
        /// Number waiting to be dialed once the call in HoldResponseID reports "hold". It is
        /// cleared together with HoldResponseID after dialing.
        /// </summary>
        private string HoldResponseNumber = "";
        /// <summary>
        /// Serializes HandleCallInfo and TerminateCall, so a call cannot be added and removed by
        /// two threads at once.
        /// </summary>
        private object HandleCallsLock = new object();

        public delegate void WebCallDelegate(WebCall call);
		/// <summary>
		/// Set to true while a transfer or bridge is being started or its result is being handled.
		/// AutoTransferMode does nothing while it is set, so no call is put back into transfer mode
		/// at that moment.
		/// </summary>
		protected bool dontCancelTransfer;

        public abstract void InitAbstract();

        protected abstract void ToggleTransferModeIcons();

        /// <summary>
        /// Places a call with the given dial direction and number. The preload paths call it with
        /// "Normal" and the pbxnumber returned by the service, not the number the user typed.
        /// </summary>
        public abstract void StartTheCall(string dialdir, string number);
		/// <summary>
		/// Places a call through DTMFNumber. ProcessDialDirectionAndCall calls it only when
		/// offline, with a non-empty DTMFNumber and a direction other than "normal".
		/// </summary>
		public abstract void StartTheCallDTMF(string dialdir, string number);
        /// <summary>
        /// Adds a newly seen call to the screen. AddNewCall calls it on the main thread, and only
        /// for calls that IsCallToShow accepts.
        /// </summary>
        protected abstract void AddNewCallToLayouts(WebCall call);

        /// <summary>
        /// Redraws one call row from texts that UpdateActiveCall builds beforehand, so the row
        /// shows the values from the moment the update was requested.
        /// </summary>
        protected abstract void UpdateActiveCallAbstract(WebCall call, string infoText, string durationText, string statusText);

        /// <summary>
        /// Removes a call's row from the screen; TerminateCall calls it on the main thread.
        /// </summary>
        public abstract void RemoveActiveCall(string callid);

        /// <summary>
        /// Empties the on-screen call list. UpdateActiveCallList calls it before re-adding each
        /// visible call, and Reset calls it directly.
        /// </summary>
        protected abstract void ClearActiveCalls();
        
        /// <summary>
        /// Hides the focused-call view; UpdateActiveCallList calls it when no call is left to show.
        /// </summary>
        protected abstract void HideFocusedCall();

        /// <summary>
        /// Called when a bridge or transfer result counts as a success.
        /// </summary>
        protected abstract void TransferMade();
    
        public abstract void ShowActiveCallsList();
    
        /// <summary>
        /// Shows the attended-transfer prompt when passed true and hides it when passed false.
        /// </summary>
        protected abstract void ShowAttendedCallMessage(bool showElseHide);

        /// <summary>
        /// Raised at the end of every HandleCallInfo. The argument is either the stored call or,
        /// for a rejected call, the temporary object built from the JSON.
        /// </summary>
        public event WebCallDelegate WebCallEvent;
        /// <summary>
        /// Raised with null on every change of transfer mode in SetTransferMode, on the thread that
        /// asked for the change.
        /// </summary>
        public event InvalidateDelegate InvalidateTransferEvent;

        /// <summary>
        /// Public entry point for start-up; all the work is done by the subclass's InitAbstract.
        /// </summary>
        public void Init()
        {
            InitAbstract();
        }


        #region web_service_callbacks

        /// <summary>
        /// Completion for Beginget_calls_info. The service answer must be a JSON array of call
        /// objects, and each element goes to HandleCallInfo in order. A null answer, or JSON that
        /// is not an array, is ignored, and any parse or handling error is reported instead of
        /// thrown.
        /// </summary>
        public void get_calls_infoCompleted(IAsyncResult ar)
        {
            try
            {
                string result = ProgramManager.WebService.Endget_calls_info(ar);
                if (result != null)
                {
                    JsonValue parsedResult = JsonValue.Parse(result);
                    if (parsedResult.JsonType == JsonType.Array)
                    {
                        foreach (JsonValue call in parsedResult)
                        {
                            HandleCallInfo(call);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("get_calls_infoCompleted", ex, true);
            }
        }

        /// <summary>
        /// Completion for Begincall_bridge. It leaves transfer mode, then calls TransferMade unless
        /// the answer is a JSON object with a non-empty "error". For example, {"error":""},
        /// {"ok":1} or plain non-JSON text all count as success, while {"error":"busy"} does not.
        /// The finally block hides the loading bar that MakeTransfer showed, even when the method
        /// returns early.
        /// </summary>
        public void call_bridgeCompleted(IAsyncResult ar)
        {
            try
            {
                string result = ProgramManager.WebService.Endcall_bridge(ar);
                // A null answer returns before transfer mode is touched, so the call stays in
                // transfer mode. The loading bar is still hidden by the finally block.
                if (result == null)
                {
                    return;
                }
                System.Console.WriteLine("call_bridgeCompleted");
                // Raised before SetTransferMode(null) so that AutoTransferMode, which refreshes of
                // the call list may trigger, does not put the call back into transfer mode while
                // this result is handled.
                dontCancelTransfer = true;
                SetTransferMode(null);
                // Only text that starts with a brace is parsed as JSON; any other non-null answer
                // is taken as success without parsing.
                if (result.TrimStart().StartsWith("{"))
                {
                    var parsedResult = JsonValue.Parse(result);
                    if (parsedResult.ContainsKey("error"))
                    {
                        // The "error" value is cast to a string, so an empty string counts as no
                        // error and any other text means failure.
                        if (String.IsNullOrEmpty((String)parsedResult["error"]))
                        {
                            TransferMade();
                        }
                    }
                    else
                    {
                        TransferMade();
                    }
                }
                else
                {
                    TransferMade();
                }
                dontCancelTransfer = false;
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("call_bridgeCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true, false);
            }
        }

        /// <summary>
        /// Completion for Begincall_transfer, used for a blind transfer to a number. It applies the
        /// same success rules as call_bridgeCompleted: a null answer returns early, non-JSON text
        /// or a JSON object with no or an empty "error" calls TransferMade, and the loading bar is
        /// always hidden.
        /// </summary>
        public void call_transferCompleted(IAsyncResult ar)
        {
            try
            {
                string result = ProgramManager.WebService.Endcall_transfer(ar);
                if (result == null)
                {
                    return;
                }

                dontCancelTransfer = true;
                SetTransferMode(null);
                if (result.TrimStart().StartsWith("{"))
                {
                    var parsedResult = JsonValue.Parse(result);
                    if (parsedResult.ContainsKey("error"))
                    {
                        if (String.IsNullOrEmpty((String)parsedResult["error"]))
                        {
                            TransferMade();
                        }
                    }
                    else
                    {
                        TransferMade();
                    }
                }
                else
                {
                    TransferMade();
                }
                dontCancelTransfer = false;
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("call_transferCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true, false);
            }
        }

        /// <summary>
        /// Completion for hold requests; it does nothing with the result. Hold-then-dial continues
        /// only when HandleCallInfo sees the held call's state become "hold".
        /// </summary>
        public void call_holdCompleted(IAsyncResult ar)
        {
        }

        /// <summary>
        /// Completion for pickup requests; it does nothing with the result.
        /// </summary>
        public void call_pickupCompleted(IAsyncResult ar)
        {
        }

        /// <summary>
        /// Completion for hangup requests; it does nothing with the result.
        /// </summary>
        public void call_hangupCompleted(IAsyncResult ar)
        {
        }

        #endregion //web_service_callbacks

        #region call_logs

        /// <summary>
        /// Returns true only for six log states: incoming, incoming_missed, outgoing,
        /// outgoing_unanswered, incoming_pbx_answer and queue_call. The same list appears in the
        /// SQL in cleanupCallLog, which always keeps the newest 100 logs in these states.
        /// </summary>
        public bool IsCallLogToMe(CallLog callLog)
        {
            if (callLog.State == "incoming" || callLog.State == "incoming_missed" || callLog.State == "outgoing" ||
                callLog.State == "outgoing_unanswered" || callLog.State == "incoming_pbx_answer" || callLog.State == "queue_call")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Merges a downloaded batch into call history that already has entries, then saves it in
        /// one transaction. Entries are walked from last to first and each one is inserted at index
        /// 0, so the batch keeps its own order at the top. For example, [A,B,C] puts C, then B,
        /// then A in front, giving A,B,C,old... A known CallId with a changed State is removed and
        /// added again; an unchanged one is skipped. The method closes and disposes db, so the
        /// caller must not use it afterwards.
        /// </summary>
        public void UpdateCallLogs(JsonValue parsedCallLog, string query, SqliteConnection db, int oldLastInitEpoch, String last_epoch)
        {
            Console.WriteLine("Updating Call Logs");
            int epoch = 0;
            int newLogs = 0;
            int count = parsedCallLog.Count;
            List<CallLog> newCallLogs = new List<CallLog>();
            // The monitor is held across both the in-memory merge and the database writes, so
            // LoadSavedCallLogsFromDB, Reset and the first-load path cannot interleave with it.
            Monitor.Enter(this.WritingToCallLogs);
            try
            {
                // i counts down from count to 1, so parsedCallLog[i - 1] covers every index from
                // the last to 0. An empty batch skips the loop but still saves last_epoch and runs
                // the cleanup.
                for (int i = count; i > 0; i--)
                {
                    CallLog callLog = new CallLog(parsedCallLog[i - 1]);
                    Boolean updateDB = false;
                    if (CallLogsMap.ContainsKey(callLog.CallId))
                    {
                        var oldCalllog = CallLogsMap[callLog.CallId];
                        if (oldCalllog.State != callLog.State)
                        {
                            // Removing the old entry from the pages, CallLogs and CallLogsMap
                            // first lets CallLogsMap.Add below succeed, because Dictionary.Add
                            // throws on a key that is already present. The date string from
                            // InitEpochToDate is passed along to PageCallLog.RemoveCallLog.
                            RemoveCallLog(callLog.CallId, CallLog.InitEpochToDate(callLog.InitEpoch));
                            updateDB = true;
                        }
                    }
                    else
                    {
                        updateDB = true;
                    }

                    // A new CallId, or a known CallId with a new state, goes to the front of
                    // memory and both pages, and is queued for the database.
                    if (updateDB)
                    {
                        // Add or update call_log
                        this.CallLogs.Insert(0, callLog);
                        this.CallLogsMap.Add(callLog.CallId, callLog);
                        ProgramManager.PageCallLog.AddCallLog(0, callLog);
                        ProgramManager.PageCall.AddCallLogToCall(0, callLog);
                        newCallLogs.Add(callLog);
                        newLogs++;
                    }

                    // epoch becomes the largest InitEpoch in the whole batch, counting unchanged
                    // entries as well, and is later compared with the stored last init epoch.
                    if (epoch < callLog.InitEpoch)
                    {
                        epoch = callLog.InitEpoch;
                    }
                }

                // All inserts, both epoch keys and the cleanup share this one transaction. A
                // rollback undoes only the database side, because the in-memory lists and pages
                // were already changed above.
                SqliteTransaction transaction = db.BeginTransaction();
                try
                {
                    // Only logs that were added or changed this round are written. InsertCallLog
                    // builds on the INSERT OR REPLACE prefix passed in as query, so a changed log
                    // replaces its old row.
                    if (newLogs > 0)
                    {
                        Console.WriteLine(query);
                        foreach (CallLog newCallLog in newCallLogs)
                        {
                            InsertCallLog(db, transaction, query, newCallLog);
                        }
                    }

                    // last_epoch is the service's own value, stored as given. It is null when the
                    // answer did not include one, and then the stored key keeps its old value.
                    if (last_epoch != null)
                    {
                        query = "INSERT OR REPLACE INTO persistent_data (the_key, the_value) VALUES ('calllog_last_epoch', @last_epoch)";
                        using (SqliteCommand cmd = db.CreateCommand())
                        {
                            cmd.Connection = db;
                            cmd.Transaction = transaction;
                            cmd.CommandText = query;
                            cmd.Parameters.AddWithValue("@last_epoch", last_epoch);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The stored init epoch only moves forward. For example, a stored 500 with a
                    // batch maximum of 480 writes nothing, while a batch maximum of 520 stores
                    // 520.
                    if (oldLastInitEpoch < epoch)
                    {
                        query = "INSERT OR REPLACE INTO persistent_data (the_key, the_value) VALUES ('calllog_last_init_epoch', '" + epoch.ToString() + "')";
                        using (SqliteCommand cmd = db.CreateCommand())
                        {
                            cmd.Connection = db;
                            cmd.Transaction = transaction;
                            cmd.CommandText = query;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // The cleanup runs before the commit, so trimming the table and inserting the
                    // batch are committed together.
                    cleanupCallLog(db);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    ProgramManager.ReportException("UpdateCallLogs Commit Exception", ex, true);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        ProgramManager.ReportException("UpdateCallLogs Rollback Exception", ex2, true);
                    }
                }
                finally
                {
                    // The connection opened by DownloadCallLogs is closed here whether the commit
                    // succeeded or failed.
                    db.Close();
                    db.Dispose();
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("UpdateCallLogs", ex, true);
            }
            finally
            {
                Monitor.Exit(this.WritingToCallLogs);
            }
        }

        /// <summary>
        /// Adds a fixed VALUES clause to the INSERT prefix passed in. The prefix must list the same
        /// eight columns in the same order as these parameters. Null strings are stored as empty
        /// strings, and InitEpoch is stored as its decimal text.
        /// </summary>
        private static void InsertCallLog(SqliteConnection db, SqliteTransaction transaction, string insertCommand, CallLog callLog)
        {
            using (SqliteCommand cmd = db.CreateCommand())
            {
                cmd.Connection = db;
                cmd.Transaction = transaction;
                cmd.CommandText = insertCommand + " VALUES (@callid, @state, @answered_by_name, @answered_by_number, @init_epoch, @duration, @other_party_name, @other_party_number)";
                cmd.Parameters.AddWithValue("@callid", callLog.CallId ?? "");
                cmd.Parameters.AddWithValue("@state", callLog.State ?? "");
                cmd.Parameters.AddWithValue("@answered_by_name", callLog.AnsweredByName ?? "");
                cmd.Parameters.AddWithValue("@answered_by_number", callLog.AnsweredByNumber ?? "");
                cmd.Parameters.AddWithValue("@init_epoch", callLog.InitEpoch.ToString());
                cmd.Parameters.AddWithValue("@duration", callLog.Duration ?? "");
                cmd.Parameters.AddWithValue("@other_party_name", callLog.OtherPartyName ?? "");
                cmd.Parameters.AddWithValue("@other_party_number", callLog.OtherPartyNumber ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the saved call-log epochs from persistent_data and returns them as (init epoch,
        /// last epoch). A missing key or non-numeric text leaves that item at 0, and
        /// DownloadCallLogs treats 0 as having nothing saved.
        /// </summary>
        private Tuple<int, int> GetLastCallLogEpoch(SqliteConnection db)
        {
            int oldLastInitEpoch = 0;
            int oldLastEpoch = 0;
            using (SqliteCommand cmd = db.CreateCommand())
            {
                // Get initial epoch
                cmd.CommandText = "SELECT the_key, the_value from persistent_data WHERE the_key IN('calllog_last_init_epoch', 'calllog_last_id', 'calllog_last_epoch')";
                SqliteDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    if (rdr["the_key"].ToString() == "calllog_last_init_epoch")
                    {
                        // TryParse writes into the same variable; on failure it has already set it
                        // to 0, and the ternary keeps it at 0.
                        oldLastInitEpoch = Int32.TryParse(rdr["the_value"].ToString(), out oldLastInitEpoch) ? oldLastInitEpoch : 0;
                    }

                    if (rdr["the_key"].ToString() == "calllog_last_epoch")
                    {
                        oldLastEpoch = Int32.TryParse(rdr["the_value"].ToString(), out oldLastEpoch) ? oldLastEpoch : 0;
                    }
                }
            }

            return (new Tuple<int,int>(oldLastInitEpoch, oldLastEpoch));
        }

        /// <summary>
        /// Trims the calllog table. A row is kept if it is among the newest 100 by init_epoch, or
        /// among the newest 100 of the six states listed in IsCallLogToMe; every other row is
        /// removed from the pages, from memory and from the table. For example, 150 rows all in
        /// listed states give the same 100 ids from both subqueries, so 50 are removed. Errors are
        /// reported, not thrown, so the caller's commit still goes ahead.
        /// </summary>
        private void cleanupCallLog(SqliteConnection db)
        {
            try
            {
                int foundOldCallIds = 0;
                List<Tuple<string, string>> id_date = new List<Tuple<string, string>>();
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    // This will cleanup the calllogs 
                    // Query the db for more than 100 calllogs, but also make sure missed+outgoing_unanswered never gets cleaned up wrongly
                    cmd.CommandText = "SELECT callid, init_epoch FROM calllog WHERE callid NOT IN (SELECT * FROM (" +
                        "SELECT * FROM (SELECT callid FROM calllog ORDER BY init_epoch DESC LIMIT 100) " +
                        "UNION " + 
                        "SELECT * FROM (SELECT callid FROM calllog WHERE state IN ('incoming', 'incoming_missed', 'outgoing', 'outgoing_unanswered', 'incoming_pbx_answer', 'queue_call') ORDER BY init_epoch DESC LIMIT 100)) s)";

                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        try
                        {
                            // Each old row is collected with the date string the page removal
                            // needs. If init_epoch is not numeric, Int32.Parse throws, the row is
                            // reported and skipped, and it stays in the table.
                            id_date.Add(new Tuple<string, string>(rdr["callid"].ToString(), CallLog.InitEpochToDate(Int32.Parse(rdr["init_epoch"].ToString()))));
                            foundOldCallIds += 1;
                        }
                        catch (Exception ex)
                        {
                            ProgramManager.ReportException("cleanupCallLog Read", ex, true);
                        }
                    }
                }
                
                if (foundOldCallIds > 0)
                {
                    // More than one old row goes to the batch page removal; a single row goes
                    // through RemoveCallLog. Both also drop the entries from CallLogs and
                    // CallLogsMap.
                    if (foundOldCallIds > 1)
                    {
                        RemoveCallLogs(id_date);
                    }
                    else
                    {
                        RemoveCallLog(id_date[0].Item1, id_date[0].Item2);
                    }

                    // Rows are deleted one by one by callid after the memory and page removals
                    // above.
                    foreach (var oldCall in id_date)
                    {
                        using (SqliteCommand cmd = db.CreateCommand())
                        {
                            cmd.CommandText = "DELETE FROM calllog WHERE callid = @callid";
                            cmd.Parameters.AddWithValue("@callid", oldCall.Item1);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("cleanupCallLog", ex, true);
            }
        }

        /// <summary>
        /// Removes many logs at once: first from both pages in one call each, then from CallLogs
        /// and CallLogsMap. Ids that are not in the map are skipped. Item2 is the date string that
        /// only the page removal uses.
        /// </summary>
        public void RemoveCallLogs(List<Tuple<String, String>> id_date)
        {
            try
            {
                Console.WriteLine("Remove multiple calllogs");
                ProgramManager.PageCallLog.RemoveCallLogs(id_date);
                ProgramManager.PageCall.RemoveCallLogs(id_date);
                foreach (var r in id_date)
                {
                    CallLog log;
                    if (this.CallLogsMap.TryGetValue(r.Item1, out log))
                    {
                        this.CallLogs.Remove(log);
                        this.CallLogsMap.Remove(log.CallId);
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("RemoveCallLogs with date", ex, true);
            }
        }

        /// <summary>
        /// Removes one log from both pages and then from memory. An unknown callid only reaches the
        /// pages. Errors are reported, which can leave the map entry in place if a page call throws
        /// first.
        /// </summary>
        public void RemoveCallLog(String callid, string init_epoch)
        {
            try
            {
                Console.WriteLine("Remove calllog " + callid);
                ProgramManager.PageCallLog.RemoveCallLog(callid, init_epoch);
                ProgramManager.PageCall.RemoveCallLog(callid);
                CallLog log;
                if (this.CallLogsMap.TryGetValue(callid, out log))
                {
                    this.CallLogs.Remove(log);
                    this.CallLogsMap.Remove(callid);
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("RemoveCallLog", ex, true);
            }
        }

        /// <summary>
        /// Clears the chosen state and can start a fresh download. The calllog epoch keys are
        /// always deleted, so the next DownloadCallLogs asks the service from the start. soft=true
        /// keeps call history even when callLogs is true. For example, Reset(true, false, true,
        /// true) keeps memory, wipes the epochs and then downloads everything. UpdateCallLogs then
        /// skips the entries it already has and re-adds only those whose state changed.
        /// </summary>
        public void Reset(bool soft, bool activeCalls, bool callLogs, bool downloadNewData)
        {
            Monitor.Enter(this.WritingToCallLogs);
            try
            {
                List<String> sqlStatements = new List<String>();
                // The LIKE pattern matches every persistent_data key containing "calllog",
                // including both epoch keys read by GetLastCallLogEpoch.
                sqlStatements.Add("DELETE FROM persistent_data WHERE the_key LIKE '%calllog%'");

                // Clears the on-screen list and the id dictionary of live calls.
                if (activeCalls)
                {
                    ClearActiveCalls();
                    lock (this.ActiveCallsDic)
                    {
                        this.ActiveCallsDic.Clear();
                    }
                }

                // A hard reset with callLogs set empties both pages, the date grouping, memory,
                // and the calllog table.
                if (!soft)
                {
                    if (callLogs)
                    {
                        ProgramManager.PageCallLog.ClearCallLogs();
                        ProgramManager.PageCallLog.ClearCallLogDates();
                        ProgramManager.PageCall.ClearCallLogs();
                        this.CallLogs.Clear();
                        this.CallLogsMap.Clear();
                        sqlStatements.Add("DELETE FROM calllog");
                    }
                }

                SqliteConnection db = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
                db.OpenAsync();
                // The key deletions and the optional table wipe commit or roll back together.
                SqliteTransaction transaction = db.BeginTransaction();
                try
                {
                    foreach (string stmt in sqlStatements)
                    {
                        using (SqliteCommand cmd = db.CreateCommand())
                        {
                            cmd.Connection = db;
                            cmd.Transaction = transaction;
                            cmd.CommandText = stmt;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    ProgramManager.ReportException("Reset Calllog Commit Exception", ex, true);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        ProgramManager.ReportException("Reset Calllog Rollback Exception", ex2, true);
                    }
                }
                finally
                {
                    db.Close();
                    db.Dispose();
                }


                // The download thread is started while this method still holds WritingToCallLogs.
                // The thread's call-log work waits on the monitor until Reset returns.
                if (downloadNewData)
                {
                    Thread clDownload = ProgramManager.ThreadHandler.CreateThread(new ThreadStart(delegate()
                    {
                        if (activeCalls)
                        {
                            // DownloadActiveCalls rebuilds the live calls from the service.
                            DownloadActiveCalls();
                        }

                        if (callLogs)
                        {
                            // Call logs are downloaded before the DTMF number is refreshed.
                            DownloadCallLogs();
                            LoadDTMFNumber();
                        }
                    }));
                    clDownload.Start();
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("CallHandler Reset", ex, true);
            }
            finally
            {
                Monitor.Exit(this.WritingToCallLogs);
            }
        }

        /// <summary>
        /// Downloads call history newer than the saved epochs and merges it. The answer is either a
        /// bare array or an object wrapping "calllogs" with "last_epoch" and "ext_rights_changed".
        /// When memory already has logs, UpdateCallLogs does the merge; otherwise the first-load
        /// path below appends the logs. It returns true on success and also when a reload is
        /// scheduled. It returns false on web or other errors, and a web error switches the loading
        /// screen to the saved-logs message.
        /// </summary>
        public bool DownloadCallLogs()
        {
            bool status = false;
            try
            {
                Console.WriteLine("Downloading Call Logs");
                SqliteConnection db = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
                db.OpenAsync();

                // Item1 is the last init epoch and Item2 the last epoch, as stored by the previous
                // successful save.
                Tuple<int,int> oldEpoch = GetLastCallLogEpoch(db);
                int oldLastInitEpoch = oldEpoch.Item1;
                int oldLastEpoch = oldEpoch.Item2;

                Console.WriteLine("oldLastInitEpoch " + oldLastInitEpoch);
                Console.WriteLine("oldLastEpoch " + oldLastEpoch);

                // Column list that InsertCallLog completes with its VALUES clause. REPLACE
                // overwrites a row with the same key, which lets a state change replace the old
                // row.
                string insert_command = "INSERT OR REPLACE INTO calllog (callid, state, answered_by_name, answered_by_number, init_epoch, duration, other_party_name, other_party_number)";
                int newLogs = 0;
                List<CallLog> newCallLogs = new List<CallLog>();
                // An epoch of 0 is sent as an empty string, so a first run or a run after Reset
                // asks for the full history.
                String call_logs = ProgramManager.WebService.get_call_log("", ProgramManager.Extension, "{\"extended_query\":1}", oldLastInitEpoch == 0 ? "" : oldLastInitEpoch.ToString(), oldLastEpoch == 0 ? "" : oldLastEpoch.ToString());
                Console.WriteLine(call_logs);
                JsonValue parsedCallLog = JsonValue.Parse(call_logs);
                bool ext_rights_changed = false;
                String last_epoch = null;
                // When the answer is the wrapper object, last_epoch and the rights flag are read
                // from it, and the "calllogs" member replaces parsedCallLog for the rest of the
                // method. It is re-parsed from the text that ParseJsonValue returns.
                if (parsedCallLog.JsonType == JsonType.Object && parsedCallLog.ContainsKey("calllogs"))
                {
                    if (parsedCallLog.ContainsKey("last_epoch"))
                    {
                        last_epoch = ProgramManager.ParseJsonValue(parsedCallLog["last_epoch"]);
                    }
                    if (parsedCallLog.ContainsKey("ext_rights_changed"))
                    {
                        ext_rights_changed = ProgramManager.ParseJsonValueToBool(parsedCallLog["ext_rights_changed"]);
                    }

                    parsedCallLog = JsonValue.Parse(ProgramManager.ParseJsonValue(parsedCallLog["calllogs"]));
                }

                // Changed rights schedule a reload and return at once, so the downloaded logs are
                // not stored.
                if (ext_rights_changed)
                {
                    ProgramManager.ThreadHandler.ScheduleReload(true);
                    return true;
                }

                // Since the monitor makes this synchronized we can just update call logs.
                if (CallLogs.Count > 0)
                {
                    // This path takes WritingToCallLogs inside UpdateCallLogs, which also closes
                    // db.
                    UpdateCallLogs(parsedCallLog, insert_command, db, oldLastInitEpoch, last_epoch);
                }
                else
                {
                    /***** OLD SYNCHRONOUSE DOWNLOAD METHOD *****/
                    Monitor.Enter(this.WritingToCallLogs);
                    try
                    {
                        // First-load path: the history is appended in the order the service sent
                        // it, and each CallId already in the map is skipped. Unlike
                        // UpdateCallLogs, a changed state on a known CallId is not applied here.
                        int epoch = 0;
                        // The loading screen shows the downloading message while the first
                        // download is processed.
                        ProgramManager.MainHandler.SetLoadingScreen(ProgramManager.MainHandler.GetStringByKeyName("downloading_call_logs"));
                        foreach (JsonValue entry in parsedCallLog)
                        {
                            //push new calls to the query
                            CallLog callLog = new CallLog(entry);
                            if (!this.CallLogsMap.ContainsKey(callLog.CallId))
                            {
                                this.CallLogs.Add(callLog);
                                this.CallLogsMap.Add(callLog.CallId, callLog);
                                ProgramManager.PageCallLog.AddCallLog(callLog);
                                ProgramManager.PageCall.AddCallLogToCall(callLog);
                                newCallLogs.Add(callLog);

                                // epoch is the largest InitEpoch among the newly added logs only.
                                if (epoch < callLog.InitEpoch)
                                {
                                    epoch = callLog.InitEpoch;
                                }
                                newLogs++;
                            }
                        }

                        // The transaction, the epoch keys and the cleanup run only when at least
                        // one new log was added. A run that adds nothing leaves the stored epochs
                        // unchanged.
                        if (newLogs > 0)
                        {
                            //save new calls to db
                            SqliteTransaction transaction = db.BeginTransaction();
                            try
                            {
                                foreach (CallLog pendingCallLog in newCallLogs)
                                {
                                    InsertCallLog(db, transaction, insert_command, pendingCallLog);
                                }

                                // Same saving steps as UpdateCallLogs: last_epoch as received, and
                                // the init epoch only when it moves forward.
                                if (last_epoch != null)
                                {
                                    insert_command = "INSERT OR REPLACE INTO persistent_data (the_key, the_value) VALUES ('calllog_last_epoch', @last_epoch)";
                                    using (SqliteCommand cmd = db.CreateCommand())
                                    {
                                        cmd.Connection = db;
                                        cmd.Transaction = transaction;
                                        cmd.CommandText = insert_command;
                                        cmd.Parameters.AddWithValue("@last_epoch", last_epoch);
                                        cmd.ExecuteNonQuery();
                                    }
                                }

                                if (oldLastInitEpoch < epoch)
                                {
                                    insert_command = "INSERT OR REPLACE INTO persistent_data (the_key, the_value) VALUES ('calllog_last_init_epoch', '" + epoch.ToString() + "')";
                                    using (SqliteCommand cmd = db.CreateCommand())
                                    {
                                        cmd.Connection = db;
                                        cmd.Transaction = transaction;
                                        cmd.CommandText = insert_command;
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                // The cleanup is part of the same transaction as the inserts, so
                                // the table is trimmed before the commit.
                                cleanupCallLog(db);
                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                ProgramManager.ReportException("DownloadCallLogs Commit Exception", ex, true);
                                try
                                {
                                    transaction.Rollback();
                                }
                                catch (Exception ex2)
                                {
                                    ProgramManager.ReportException("DownloadCallLogs Rollback Exception", ex2, true);
                                }
                            }
                            finally
                            {
                                db.Close();
                                db.Dispose();
                            }
                        }
                        Console.WriteLine("Call Logs download finnished");
                    }
                    catch (Exception ex)
                    {
                        ProgramManager.ReportException("DownloadCallLogs Inner", ex, true);
                    }
                    finally
                    {
                        Monitor.Exit(this.WritingToCallLogs);
                    }
                }
                // Reached after either path. Errors already caught inside the first-load path are
                // reported there and do not change this result.
                status = true;
            }
            catch (WebException ex)
            {
                status = false;
                ProgramManager.WebExceptionHandler("DownloadCallLogs", ex);
                // After a network failure the loading screen shows the saved-logs message.
                ProgramManager.MainHandler.SetLoadingScreen(ProgramManager.MainHandler.GetStringByKeyName("loading_saved_call_logs"));
            }
            catch (Exception ex)
            {
                status = false;
                ProgramManager.ReportException("DownloadCallLogs", ex, true);
            }
            return status;
        }
        
        /// <summary>
        /// Loads the saved history from the calllog table, newest init_epoch first, and appends
        /// every row whose callid is not already in memory to CallLogs, the map and both pages. A
        /// non-numeric init_epoch becomes 0. UpdateAnswerDate runs after all fields are filled in,
        /// because it derives from them.
        /// </summary>
        public void LoadSavedCallLogsFromDB()
        {
            Monitor.Enter(this.WritingToCallLogs);
            SqliteConnection db = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
            db.OpenAsync();
            try
            {
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    // This Select Query should not be messed with on the mobile app since we will use the same database when offline
                    cmd.CommandText = "SELECT other_party_number, other_party_name, duration, init_epoch, answered_by_number, answered_by_name, callid, state FROM calllog ORDER BY init_epoch DESC";
                    SqliteDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        String callId = rdr["callid"].ToString();
                        if (!this.CallLogsMap.ContainsKey(callId))
                        {
                            CallLog newCallLog = new CallLog();
                            newCallLog.OtherPartyNumber = rdr["other_party_number"].ToString();
                            newCallLog.OtherPartyName = rdr["other_party_name"].ToString();
                            newCallLog.Duration = rdr["duration"].ToString();
                            int epoch = 0;
                            newCallLog.InitEpoch = Int32.TryParse(rdr["init_epoch"].ToString(), out epoch) ? epoch : 0;
                            newCallLog.AnsweredByNumber = rdr["answered_by_number"].ToString();
                            newCallLog.AnsweredByName = rdr["answered_by_name"].ToString();
                            newCallLog.CallId = callId;
                            newCallLog.State = rdr["state"].ToString();
                            newCallLog.UpdateAnswerDate();
                    
                            this.CallLogs.Add(newCallLog);
                            this.CallLogsMap.Add(newCallLog.CallId, newCallLog);
                            ProgramManager.PageCall.AddCallLogToCall(newCallLog);
                            ProgramManager.PageCallLog.AddCallLog(newCallLog);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("LoadSavedCallLogsFromDB", ex, true);
            }
            finally
            {
                db.Close();
                db.Dispose();
                Monitor.Exit(this.WritingToCallLogs);
            }
        }

        #endregion call_logs


        #region active_calls

        /// <summary>
        /// Syncs the live calls with the service's list of call ids. Each listed id is subscribed
        /// and its details requested; details arrive later through get_calls_infoCompleted. Then
        /// any local call not in the list is terminated. For example, local {a,b} and server [b,c]
        /// subscribe b and c and terminate a, and c appears only when its callback runs. It returns
        /// false on a parse, network or other error.
        /// </summary>
        public bool DownloadActiveCalls()
        {
            bool status = false;
            try
            {
                Console.WriteLine("Downloading Calls");
                JsonValue downloadedCallIds = JsonValue.Parse(ProgramManager.WebService.list_calls());

                foreach (JsonValue value in downloadedCallIds)
                {
                    string callId = ProgramManager.ParseJsonValue(value);
                    SubscribeAndDownloadCall(callId);
                }

                // The calls are copied under the list lock, because TerminateCall removes from
                // ActiveCalls while this loop runs.
                List<WebCall> currentCalls;
                lock (this.ActiveCalls)
                {
                    currentCalls = this.ActiveCalls.ToList();
                }
                foreach (WebCall call in currentCalls)
                {
                    bool foundCallId = false;
                    // Linear scan of the downloaded ids for each local call. The loop keeps going
                    // after a match, which does not change the result.
                    foreach (JsonValue value in downloadedCallIds)
                    {
                        if (call.ID == ProgramManager.ParseJsonValue(value))
                        {
                            foundCallId = true;
                        }
                    }
                    if (!foundCallId)
                    {
                        TerminateCall(call.ID);
                    }
                }
                Console.WriteLine("Downloading Calls Finnished");
                status = true;
            }
            catch (WebException ex)
            {
                status = false;
                ProgramManager.ReportException("DownloadActiveCalls", ex, true);
                ProgramManager.MainHandler.SetLoadingScreen(ProgramManager.MainHandler.GetStringByKeyName("loading_active_calls"));
            }
            catch (Exception ex)
            {
                status = false;
                ProgramManager.ReportException("DownloadActiveCalls", ex, true);
            }
            return status;
        }

        /// <summary>
        /// Subscribes to update and termination events for one call, then asks for its current
        /// details. The answer reaches HandleCallInfo through get_calls_infoCompleted. Errors are
        /// reported, not thrown, so DownloadActiveCalls continues with the next id.
        /// </summary>
        public void SubscribeAndDownloadCall(string callid)
        {

            try
            {
                SubscriptionFactory subFactory = new SubscriptionFactory();
                subFactory.CreateSubscription(SubscriptionFactory.EventTypes.call_update, callid);
                subFactory.CreateSubscription(SubscriptionFactory.EventTypes.call_terminated, callid);
                subFactory.SendSubscriptions();

                // The id list is sent as the string form of a one-element MyJsonList.
                MyJsonList mll = new MyJsonList();
                mll.Add(callid);
                ProgramManager.WebService.Beginget_calls_info(mll.ToString(), new AsyncCallback(this.get_calls_infoCompleted), (object)null);
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("SubscribeAndDownloadCall", ex, true);
            }
        }

        #endregion active_calls


        #region event_callbacks

        /// <summary>
        /// Finds history entries whose other party number starts with search and returns them as
        /// CallId mapped to "number". The limit test runs after each add, so up to 11 entries come
        /// back: the eleventh match makes foundCount 11 and stops the loop. An empty search matches
        /// every entry with a non-null number.
        /// </summary>
        public Dictionary<string, string> LocalSearch(string search)
        {
            Dictionary<string, string> dictionaryResult = new Dictionary<string, string>();

            try
            {
                int foundCount = 0;

                // The loop runs over a ToList copy, so it does not iterate CallLogs itself.
                foreach (CallLog call in this.CallLogs.ToList())
                {
                    if (call != null && call.OtherPartyNumber != null && call.OtherPartyNumber.StartsWith(search))
                    {
                        dictionaryResult.Add(call.CallId, "number");
                        foundCount += 1;
                    }
                    if (foundCount > 10)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("CallHandler LocalSearch", ex, false);
            }
            
            return dictionaryResult;
        }

        /// <summary>
        /// Applies one call object from the service. For a known id, an invalid or spyable call is
        /// terminated; otherwise the stored call is updated and the follow-up steps below run. An
        /// unknown id is added only if it is valid and not spyable. WebCallEvent is then raised
        /// outside the lock. Errors, including a missing "id", are reported and stop processing of
        /// this call.
        /// </summary>
        public void HandleCallInfo(JsonValue value)
        {
            try
            {
                String callId = ProgramManager.ParseJsonValue(value["id"]);

                // A fresh WebCall is built before taking the lock. For a known id it is used only
                // for its ValidCall and Spyable flags.
                WebCall call = new WebCall(value);

                lock (HandleCallsLock)
                {
                    if (ActiveCallsDic.ContainsKey(callId))
                    {
                        // A known call that has become invalid or spyable is removed as if it had
                        // ended.
                        if (!call.ValidCall || call.Spyable)
                        {
                            TerminateCall(call.ID);
                        }
                        else
                        {
                            call = null;
                            // The stored instance replaces the temporary one, so the screen and
                            // other references keep pointing at the same object, which UpdateInfo
                            // then changes in place.
                            call = ActiveCallsDic[callId];
                            // The state before the update is kept so the change into "active" can
                            // be detected.
                            String oldCallState = call.State();
                        
                            call.UpdateInfo(value);
                            call.counterThread.Start();

                            UpdateActiveCallList();

                            // Auto transfer mode is tried only on the change into "active", for
                            // example from "calling" to "active", and not on later updates of an
                            // active call.
                            if (oldCallState != "active" && call.State() == "active")
                            {
                                AutoTransferMode();
                            }

                            // Second half of hold-then-dial: ProcessDialDirectionAndCall put this
                            // call on hold to dial another number. Once the call reports "hold",
                            // that number is dialed and both pending fields are cleared, so the
                            // dial happens once.
                            if (callId == HoldResponseID && call.State() == "hold")
                            {
                                ProcessDialDirectionAndCall(HoldResponseNumber);
                                HoldResponseID = "";
                                HoldResponseNumber = "";
                            }

                            // Ask for attended transfer
                            if (ProgramManager.InTransferMode != null && ProgramManager.AttendedCall != null && ProgramManager.AttendedCall.Call != null && ProgramManager.AttendedCall.Call.ID == call.ID && call.State() == "active")
                            {
                                ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
                                {
                                    ShowAttendedCallMessage(true);
                                }));
                            }
                        }
                    }
                    else
                    {
                        if (call.ValidCall && !call.Spyable)
                        {
                            lock (ActiveCallsDic)
                            {
                                ActiveCallsDic.Add(call.ID, call);
                            }

                            lock (ActiveCalls)
                            {
                                ActiveCalls.Add(call);
                            }

                            // Links the AttendedCall created in AttendNumber, which holds only a
                            // number, to the real call once a call with that number appears.
                            if (ProgramManager.AttendedCall != null && ProgramManager.AttendedCall.Number == call.Number)
                            {
                                ProgramManager.AttendedCall.Call = call;
                            }

                            // A new call becomes CurrentCall only when there is none.
                            // UpdateActiveCallList later sets CurrentCall to the first visible
                            // call in sorted order.
                            if (ProgramManager.CurrentCall == null)
                            {
                                ProgramManager.CurrentCall = call;
                            }
                            AddNewCall(call);
                        }
                        else
                        {
                            // A rejected new call is never stored; its counter is stopped on the
                            // temporary object.
                            call.counterThread.Stop();
                        }
                    }
                }
                
                if (WebCallEvent != null)
                {
                    WebCallEvent(call);
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("HandleCallInfo", ex, true);
            }
        }

        /// <summary>
        /// Removes a call from both collections under the locks and marks it Removed. The screen
        /// work is posted to the main thread: remove the row, leave transfer mode if this call was
        /// being transferred, and clear AttendedCall and CurrentCall where they point at it. An
        /// unknown id only refreshes the list. This is used both by the service's end-of-call
        /// handling and by DownloadActiveCalls.
        /// </summary>
        public void TerminateCall(String callId)
        {
            try
            {
                lock (HandleCallsLock)
                {
                    if (ActiveCallsDic.ContainsKey(callId))
                    {
                        WebCall call = ActiveCallsDic[callId];
                        call.counterThread.Stop();
                        lock (ActiveCallsDic)
                        {
                            ActiveCallsDic.Remove(callId);
                        }
                        lock (ActiveCalls)
                        {
                            ActiveCalls.Remove(call);
                        }
                        call.Removed = true;
                        // The id is copied to a local so the posted delegate does not depend on
                        // the call object, whose reference is cleared below.
                        String callid = call.ID;

                        ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
                        {
                            RemoveActiveCall(callid);

                            // Ending the call that was being transferred hides any attended prompt
                            // and leaves transfer mode. SetTransferMode refreshes the list itself,
                            // so the list is refreshed directly only in the other case.
                            if (ProgramManager.InTransferMode != null && ProgramManager.InTransferMode.ID == callid)
                            {
                                if (ProgramManager.AttendedCall != null)
                                {
                                    ShowAttendedCallMessage(false);
                                }
                                SetTransferMode(null);
                            }
                            else
                            {
                                UpdateActiveCallList();
                            }

                            // If the ended call was the attended leg, the attended transfer is
                            // dropped and its prompt hidden.
                            if (ProgramManager.AttendedCall != null && ProgramManager.AttendedCall.Call != null && ProgramManager.AttendedCall.Call.ID == callid)
                            {
                                ProgramManager.AttendedCall = null;
                                ShowAttendedCallMessage(false);
                            }

                            if (ProgramManager.CurrentCall != null && ProgramManager.CurrentCall.ID == callid)
                            {
                                ProgramManager.CurrentCall = null;
                            }
                        }));
                        call = null;
                    }
                    else
                    {
                        UpdateActiveCallList();
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("TerminateCall", ex, true);
            }
        }

        #endregion //event_callbacks


        #region call_helpers

        /// <summary>
        /// Decides whether a call appears on screen. It shows a valid call whose QueueStatus is not
        /// "Offline" or "offline", and otherwise shows any call that has Owner set. For example, a
        /// valid call with QueueStatus "offline" is shown only if Owner is true. A null call
        /// returns false, and a thrown error is reported and returns false.
        /// </summary>
        public bool IsCallToShow(WebCall call)
        {
            try
            {
                if (call == null)
                {
                    Console.WriteLine("IsCallToShow the call was NULL");
                    return false;
                }

                if (call.ValidCall && call.QueueStatus != "Offline" && call.QueueStatus != "offline")
                {
                    return true;
                }
                else if (call.Owner)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("IsCallToShow", ex, true);
            }
            return false;
        }

        /// <summary>
        /// Counts the visible calls in a snapshot of ActiveCalls, using the same test as the screen
        /// list.
        /// </summary>
        public int NumberOfCallsToShow()
        {
            int numberOfCallsToShow = 0;
            List<WebCall> currentCalls;
            lock (this.ActiveCalls)
            {
                currentCalls = this.ActiveCalls.ToList();
            }
            foreach (WebCall call in currentCalls)
            {
                if (IsCallToShow(call))
                {
                    numberOfCallsToShow += 1;
                }
            }
            return numberOfCallsToShow;
        }

        /// <summary>
        /// Enters transfer mode for call, or leaves it when call is null. Nothing happens if call
        /// is already the current transfer call. The new value is assigned on the main thread, so
        /// InTransferMode can still hold the old value right after this returns. Leaving transfer
        /// mode also drops AttendedCall. InvalidateTransferEvent is raised at once on the calling
        /// thread.
        /// </summary>
        public void SetTransferMode(WebCall call)
        {
            Console.WriteLine("SetTransferMode");
            if (call != ProgramManager.InTransferMode)
            {
                ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
                {
                    ProgramManager.InTransferMode = call;

                    if (call == null)
                    {
                        ProgramManager.AttendedCall = null;
                    }

                    UpdateActiveCallList();
                    ToggleTransferModeIcons();
                }));

                if (InvalidateTransferEvent != null)
                {
                    InvalidateTransferEvent(null);
                }
            }
        }

        /// <summary>
        /// Returns the first active call in which one side is this user's extension and either side
        /// equals number, or null. For example, with extension 200, a call with Number 200 and
        /// OtherNumber 305 matches number "305". MakeTransfer uses the result to choose a bridge
        /// over a transfer.
        /// </summary>
        public WebCall ActiveInCallWithMe(string number)
        {
            try
            {
                List<WebCall> currentCalls;
                lock (this.ActiveCalls)
                {
                    currentCalls = this.ActiveCalls.ToList();
                }

                foreach (WebCall call in currentCalls)
                {
                    if (call.State() == "active")
                    {
                        if (call.Number == ProgramManager.Extension || call.OtherNumber == ProgramManager.Extension)
                        {
                            if (call.Number == number || call.OtherNumber == number)
                            {
                                return call;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                dontCancelTransfer = false;
                ProgramManager.ReportException("ActiveInCallWithMe", ex, true);
            }
            return null;
        }

        #endregion //call_helpers


        #region call_functions

        /// <summary>
        /// Transfers the call currently in transfer mode. It requires transfer mode to be set,
        /// because InTransferMode.ID is read before the try block of the overload below.
        /// </summary>
        public void MakeTransfer(String number)
        {
            MakeTransfer(ProgramManager.InTransferMode.ID, number);
        }

        /// <summary>
        /// Either bridges or blind-transfers call ID toward number. If this user already has an
        /// active call with number that is not the call being transferred, the two calls are
        /// bridged. Otherwise a transfer to number is sent. For example, while X is being
        /// transferred and call Y with 305 is active, number 305 bridges X with Y. If X itself is
        /// the call with 305, a transfer is sent. The completion callback handles the result and
        /// hides the loading bar.
        /// </summary>
        public void MakeTransfer(String ID, String number)
        {
            try
            {
                
                WebCall call = ActiveInCallWithMe(number);
                dontCancelTransfer = true;
                // Passes false, while the completion callbacks pass true to HideLoadingBar when
                // the request finishes.
                ProgramManager.MainHandler.HideLoadingBar(false, false);
                if (call != null && ((ProgramManager.InTransferMode != null && call.ID != ProgramManager.InTransferMode.ID) || ProgramManager.InTransferMode == null))
                {
                    ProgramManager.WebService.Begincall_bridge(ID, call.ID, new AsyncCallback(this.call_bridgeCompleted), null);
                }
                else
                {
                    ProgramManager.WebService.Begincall_transfer(ID, number, new AsyncCallback(this.call_transferCompleted), (object)null);
                }
            }
            catch (Exception ex)
            {
                dontCancelTransfer = false;
                ProgramManager.ReportException("MakeTransfer", ex, true);
            }
        }

        /// <summary>
        /// Evaluates a preload answer. Success needs "error" to be "false" and "preloaded_ok" and
        /// "pbxnumber" not to be "false"; the call is then placed as a normal call to pbxnumber. An
        /// "error" other than "false" is shown to the user. If error is "false" but preloaded_ok or
        /// pbxnumber is "false", nothing happens. A non-object answer shows a generic error.
        /// PreloadCallThread applies the same rules inline.
        /// </summary>
        public void Preload_callCompleted(JsonValue preload_result)
        {
            if (preload_result.JsonType == JsonType.Object)
            {
                if (ProgramManager.ParseJsonValue(preload_result["error"]) == "false" && ProgramManager.ParseJsonValue(preload_result["preloaded_ok"]) != "false" && ProgramManager.ParseJsonValue(preload_result["pbxnumber"]) != "false")
                {
                    Console.WriteLine("Preload_callCompleted");
                    ProgramManager.CallHandler.StartTheCall("Normal", ProgramManager.ParseJsonValue(preload_result["pbxnumber"]));
                }
                else if (ProgramManager.ParseJsonValue(preload_result["error"]) != "false")
                {
                    string error = ProgramManager.ParseJsonValue(preload_result["error"]);
                    System.Console.WriteLine(error);
                    ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_start_call"), error);
                }
            }
            else
            {
                ProgramManager.MainHandler.ShowErrorMessage("Object type missing", "Contact support");
            }

        }

        /// <summary>
        /// Entry point for a number typed by the user. In transfer mode it transfers or bridges;
        /// otherwise it dials. Because transfer mode is checked first, CallNumber's attended branch
        /// is not reached from here.
        /// </summary>
        public void CallOrTransfer(string number)
        {
            if (ProgramManager.InTransferMode != null)
            {
                ProgramManager.CallHandler.MakeTransfer(number);
            }
            else
            {
                ProgramManager.CallHandler.CallNumber(number);
            }
        }

		/// <summary>
		/// Dials a number and ignores null or empty input. In transfer mode it dials the number as
		/// the attended leg instead of a plain call.
		/// </summary>
		public void CallNumber(string number)
		{
            if (string.IsNullOrEmpty(number))
            {
                return;
            }

            if (ProgramManager.InTransferMode != null)
            {
                AttendNumber(number);
            }
            else
            {
                ProcessDialDirectionAndCall(number);
            }
		}

        /// <summary>
        /// Records the AttendedCall before dialing, so HandleCallInfo can link it by number when
        /// the new call appears. Outside transfer mode it does nothing.
        /// </summary>
        public void AttendNumber(String number)
        {
            if (ProgramManager.InTransferMode != null)
            {
                ProgramManager.AttendedCall = new AttendedCall(number);
                ProcessDialDirectionAndCall(number);
            }
        }

        /// <summary>
        /// Chooses how to place an outgoing call. A softphone handles it when one should be used.
        /// Otherwise, if this user has an active call, that call is put on hold, and HandleCallInfo
        /// dials later once it reports "hold". With no active call, the dial direction comes from
        /// the settings XML, lowercased, or else from device local storage; with neither, the
        /// method returns without dialing. An empty number is reported but processing continues.
        /// </summary>
        public void ProcessDialDirectionAndCall(String number)
        {
            try
            {
                if (String.IsNullOrEmpty(number))
                {
                    ProgramManager.ReportException("", new Exception("[CallDebug] ProcessDialDirectionAndCall number is null or empty"), true);
                }

                if (ProgramManager.SoftphoneHandler.ShouldUseSoftphone())
                {
                    ProgramManager.SoftphoneHandler.StartCall(number, false);
                }
                else
                {
                    // Holding the active call comes first; the three hold fields let
                    // HandleCallInfo finish the dial once the hold is confirmed.
                    WebCall activeCall = GetMyStateActiveCalls();

                    if (activeCall != null)
                    {
                        HoldResponseID = activeCall.ID;
                        HoldResponseOtherPart = activeCall.OtherNumber;
                        HoldResponseNumber = number;
                        ProgramManager.WebService.Begincall_hold(activeCall.ID, new AsyncCallback(this.call_holdCompleted), null);
                    }
                    else
                    {
                        string dialdirection = "";
                        try
                        {
                            // Each missing link on the path Application element, then
                            // dialdirection attribute, is reported, and dialdirection stays empty
                            // so the local storage fallback is used.
                            if (ProgramManager.SettingsXML.HasElement("Application"))
                            {
                                XMLElement appXmlElement = ProgramManager.SettingsXML.Element("Application");
                                if (appXmlElement != null)
                                {
                                    if (appXmlElement.HasAttribute("dialdirection"))
                                    {
                                        XMLAttribute dialDirXmlAttr = appXmlElement.Attribute("dialdirection");
                                        if (dialDirXmlAttr != null)
                                        {
                                            dialdirection = dialDirXmlAttr.Value().ToLower();
                                        }
                                        else
                                        {
                                            ProgramManager.ReportException("", new Exception("[CallDebug] [DialDirDebug] dialDirXmlAttr is null"), true);
                                        }
                                    }
                                    else
                                    {
                                        ProgramManager.ReportException("", new Exception("[CallDebug] [DialDirDebug] dialDirXmlAttr missing"), true);
                                    }
                                }
                                else
                                {
                                    ProgramManager.ReportException("", new Exception("[CallDebug] [DialDirDebug] appXmlElement is null"), true);
                                }
                            }
                            else
                            {
                                ProgramManager.ReportException("", new Exception("[CallDebug] [DialDirDebug] No application xmlelement"), true);
                            }
                        }
                        catch (Exception ex)
                        {
                            ProgramManager.ReportException("[CallDebug] Exception getting dialdirection from xml (ProcessDialDirectionAndCall)", ex, true);
                        }

                        // The local storage value is used as stored, without lowercasing, while
                        // the comparisons below are case-sensitive.
                        if (String.IsNullOrEmpty(dialdirection))
                        {
                            try
                            {
                                string localStorageDialDirectionValue = ProgramManager.PageSettings.GetDeviceLocalStorageValue("dialdirection");
                                if (!String.IsNullOrEmpty(localStorageDialDirectionValue))
                                {
                                    ProgramManager.ReportException("", new Exception("[CallDebug] [DialDirDebug] using localstorage dialdirvalue (" + localStorageDialDirectionValue + ")"), true);
                                    dialdirection = localStorageDialDirectionValue;
                                }
                                else
                                {
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                ProgramManager.ReportException("[CallDebug] Exception getting localstorage dialdirvalue (ProcessDialDirectionAndCall)", ex, true);
                                return;
                            }
                        }

                        Console.WriteLine("Dialdirection: " + dialdirection);
                        // Online with "youcallpbx" or "pbxcallsyou" goes through a service
                        // preload. Offline with a DTMF number and any direction except "normal"
                        // uses DTMF. Everything else, including online "normal" or an offline call
                        // without a DTMF number, is placed by StartTheCall with the direction
                        // unchanged. For example, offline, DTMFNumber set and "youcallpbx" gives a
                        // DTMF call.
                        if (ProgramManager.MainHandler.ConnectedToInternet() && dialdirection == "youcallpbx")
                        {
                            Console.WriteLine("You call pbx");
                            PreloadCallThread(true, number);
                        }
                        else if (ProgramManager.MainHandler.ConnectedToInternet() && dialdirection == "pbxcallsyou")
                        {
                            Console.WriteLine("Pbx call you");
                            PreloadCallThread(false, number);
                        }
                        else if (!ProgramManager.MainHandler.ConnectedToInternet() && !String.IsNullOrEmpty(this.DTMFNumber) && dialdirection != "normal")
                        {
                            Console.WriteLine("DTMF call");
                            StartTheCallDTMF(dialdirection, number);
                        }
                        else
                        {
                            Console.WriteLine("Normal call");
                            StartTheCall(dialdirection, number);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("ProcessDialDirectionAndCall", ex, true);
            }
        }

        /// <summary>
        /// Runs one preload request on a background thread. If one is already running, the request
        /// is dropped with only a console message. youcallpbx=true asks for the DISA command;
        /// otherwise the request asks for no redirect and no auto answer. The answer is evaluated
        /// as in Preload_callCompleted.
        /// </summary>
        public void PreloadCallThread(Boolean youcallpbx, String number)
        {
            if (this.preloadCall != null)
            {
                System.Console.WriteLine("PreloadCallThread ISALIVE!!!!!");
                return;
            }

            this.preloadCall = ProgramManager.ThreadHandler.CreateThread(new ThreadStart(delegate()
            {
                try
                {
                    string preload_result = null;
                    System.Console.WriteLine(number);
                    ProgramManager.MainHandler.HideLoadingBar(false, false);
                    if (youcallpbx)
                    {
                        // The request body is built by string concatenation, so number is inserted
                        // into the JSON as given.
                        preload_result = ProgramManager.WebService.preload_call("{\"preloaddisacommand\": \"true\", \"number\":\"" + number + "\"}");
                    }
                    else
                    {
                        preload_result = ProgramManager.WebService.preload_call("{\"noredirect\": \"true\", \"autoanswer\": \"false\", \"number\":\"" + number + "\"}");
                    }

                    JsonValue parsedResult = JsonValue.Parse(preload_result);
                    if (parsedResult.JsonType == JsonType.Object)
                    {
                        if (ProgramManager.ParseJsonValue(parsedResult["error"]) == "false" && ProgramManager.ParseJsonValue(parsedResult["preloaded_ok"]) != "false" && ProgramManager.ParseJsonValue(parsedResult["pbxnumber"]) != "false")
                        {
                            Console.WriteLine("Preload_callCompleted SYNC!!");
                            ProgramManager.CallHandler.StartTheCall("Normal", ProgramManager.ParseJsonValue(parsedResult["pbxnumber"]));
                        }
                        else if (ProgramManager.ParseJsonValue(parsedResult["error"]) != "false")
                        {
                            string error = ProgramManager.ParseJsonValue(parsedResult["error"]);
                            System.Console.WriteLine(error);
                            ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_start_call"), error);
                        }
                    }
                    // The one-second pause runs before the finally block clears preloadCall, so
                    // further preloads stay blocked for that second after the answer.
                    Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
                    ProgramManager.ReportException("PreloadCallThread", ex, true);
                }
                finally
                {
                    // Clearing the field allows the next preload, and the loading bar is hidden
                    // whether the preload succeeded or failed.
                    this.preloadCall = null;
                    ProgramManager.MainHandler.HideLoadingBar(true, false);
                }
            }));
            this.preloadCall.Start();
        }

        /// <summary>
        /// Fetches the DTMF number for this extension, keeps it in DTMFNumber and saves it in the
        /// settings XML under Calls/dtmf_number. The element or attribute is created when missing.
        /// The XML work is done under the WritingSettings monitor and ends with a save. It returns
        /// false on web or other errors, and DTMFNumber is already changed if only the save fails.
        /// </summary>
        public bool LoadDTMFNumber()
        {
            bool status = false;
            try
            {
                JsonValue parsedResult = JsonValue.Parse(ProgramManager.WebService.load_dtmf_number(ProgramManager.Extension));

                string dtmfNumber = ProgramManager.ParseJsonValue(parsedResult);
                ProgramManager.CallHandler.DTMFNumber = dtmfNumber;

                Monitor.Enter(ProgramManager.WritingSettings);
                try
                {
                    if (!ProgramManager.SettingsXML.HasElement("Calls"))
                    {
                        XMLElement callsXml = new XMLElement("Calls");
                        callsXml.AddAttribute("dtmf_number", "");
                        ProgramManager.SettingsXML.AddElement(callsXml);
                    }
                    else if (!ProgramManager.SettingsXML.Element("Calls").HasAttribute("dtmf_number"))
                    {
                        ProgramManager.SettingsXML.Element("Calls").AddAttribute("dtmf_number", "");
                    }

                    ProgramManager.SettingsXML.Element("Calls").Attribute("dtmf_number").SetValue(dtmfNumber);
                    ProgramManager.SettingsXML.Save(ProgramManager.FileSettingsXMLPath); // Do a save on this
                }
				finally
                {
                    Monitor.Exit(ProgramManager.WritingSettings);
                }

				status = true;
            }
            catch (WebException ex)
            {
                status = false;
                ProgramManager.WebExceptionHandler("LoadDTMFNumber", ex);
            }
            catch (Exception ex)
            {
                status = false;
                ProgramManager.ReportException("LoadDTMFNumber", ex, true);
            }
            return status;
        }

        /// <summary>
        /// Loads the DTMF number saved in the settings XML. When it is missing, the Calls element
        /// or the dtmf_number attribute is created empty and DTMFNumber keeps its current value.
        /// The settings file is saved in every case that gets past the checks.
        /// </summary>
        public void LoadSavedDTMFNumber()
		{
			Monitor.Enter(ProgramManager.WritingSettings);
			try
			{
				if (ProgramManager.SettingsXML.HasElement("Calls") && ProgramManager.SettingsXML.Element("Calls").HasAttribute("dtmf_number"))
				{
					ProgramManager.CallHandler.DTMFNumber = ProgramManager.SettingsXML.Element("Calls").Attribute("dtmf_number").Value();

				}
				else if (!ProgramManager.SettingsXML.HasElement("Calls"))
				{
					XMLElement callsXml = new XMLElement("Calls");
					callsXml.AddAttribute("dtmf_number", "");
					ProgramManager.SettingsXML.AddElement(callsXml);
				}
				else if (!ProgramManager.SettingsXML.Element("Calls").HasAttribute("dtmf_number"))
				{
					ProgramManager.SettingsXML.Element("Calls").AddAttribute("dtmf_number", "");
				}
				ProgramManager.SettingsXML.Save(ProgramManager.FileSettingsXMLPath); // Do a save on this
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("LoadSavedDTMFNumber", ex, true);
			}
			finally
			{
				Monitor.Exit(ProgramManager.WritingSettings);
			}
		}

		/// <summary>
		/// Puts CurrentCall into transfer mode by itself when all of these hold: no transfer mode
		/// yet, no suppression flag, the call is active and not spyable, its Cid1 is empty or
		/// differs from this user's extension, and the softphone has no call. For example, with
		/// extension 200 and Cid1 "200", nothing happens.
		/// </summary>
		public void AutoTransferMode()
		{
			try
			{
				if (ProgramManager.InTransferMode == null && ProgramManager.CurrentCall != null && !dontCancelTransfer && (ProgramManager.CurrentCall.State() == "active" && !ProgramManager.CurrentCall.Spyable))
				{
					if (String.IsNullOrEmpty(ProgramManager.CurrentCall.Cid1) || ProgramManager.CurrentCall.Cid1 != ProgramManager.Extension)
					{
                        if (ProgramManager.SoftphoneHandler.CurrentCall == null)
                        {
                            ProgramManager.CallHandler.SetTransferMode(ProgramManager.CurrentCall);
                        }
					}
				}
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("AutoTransferMode", ex, true);
			}
		}

        /// <summary>
        /// Adds a stored call to the screen on the main thread. A hidden call is stored but not
        /// drawn; a shown one is drawn, the list is refreshed and auto transfer mode is tried.
        /// </summary>
        public void AddNewCall(WebCall call)
        {
            ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
            {
                if (IsCallToShow(call))
                {
                    AddNewCallToLayouts(call);
                    UpdateActiveCallList();
                    AutoTransferMode();
                }
            }));
        }

        /// <summary>
        /// Builds the row texts on the calling thread, then redraws on the main thread. For
        /// example, Number 305 with an empty Name gives "305", and with Name "Sales" gives "305
        /// (Sales)".
        /// </summary>
        public void UpdateActiveCall(WebCall call)
        {
            try
            {
                string infoText = call.Number + (String.IsNullOrEmpty(call.Name) ? "" : " (" + call.Name + ")");
                string durationText = call.Duration;
                string statusText = call.State();

                ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
                {
                    UpdateActiveCallAbstract(call, infoText, durationText, statusText);
                }));
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("UpdateActiveCall", ex, true);
            }
        }
    
        /// <summary>
        /// Rebuilds the on-screen call list. It takes a snapshot of ActiveCalls, sorts it with
        /// SortActiveCalls, posts a clear, and then posts an update for each visible call. The
        /// first visible call in sorted order becomes CurrentCall. With no visible call,
        /// CurrentCall is set to null and the focused view is hidden.
        /// </summary>
        public void UpdateActiveCallList()
        {
            try
            {
                System.Collections.Generic.List<WebCall> sortedCalls = new System.Collections.Generic.List<WebCall>();
                List<WebCall> currentCalls;
                lock (ProgramManager.CallHandler.ActiveCalls)
                {
                    currentCalls = ProgramManager.CallHandler.ActiveCalls.ToList();
                }
                foreach (WebCall call in currentCalls)
                {
                    sortedCalls.Add(call);
                }

                // The sort works on the copy, so the order of ActiveCalls itself is unchanged.
                sortedCalls.Sort(new SortActiveCalls());

                ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
                {
                    ClearActiveCalls();
                }));

                int callsToShowCounter = 0;
                foreach (WebCall call in sortedCalls)
                {
                    if (IsCallToShow(call))
                    {
                        if (callsToShowCounter == 0)
                        {
                            // This replaces any CurrentCall set elsewhere, such as the first-call
                            // choice in HandleCallInfo, with the top sorted visible call.
                            ProgramManager.CurrentCall = call;
                        }
                        UpdateActiveCall(call);
                        callsToShowCounter += 1;
                    }
                }

                if (callsToShowCounter == 0)
                {
                    ProgramManager.CurrentCall = null;
                    ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
                    {
                        HideFocusedCall();
                    }));
                }

                sortedCalls = null;
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("UpdateActiveCallList", ex, true);
            }
        }

        /// <summary>
        /// Returns the active call in which one side is this user's extension, or null. When
        /// several match, the last one in list order wins, because the loop keeps going after a
        /// match.
        /// </summary>
        public WebCall GetMyStateActiveCalls()
        {
            WebCall mainCall = null;
            try
            {
                List<WebCall> currentCalls;
                lock (this.ActiveCalls)
                {
                    currentCalls = this.ActiveCalls.ToList();
                }

                foreach (WebCall call in currentCalls)
                {
                    if (call.Number == ProgramManager.Extension || call.OtherNumber == ProgramManager.Extension)
                    {
                        if (call.State() == "active")
                        {
                            mainCall = call;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("GetMyStateActiveCalls", ex, true);
            }
            return mainCall;
        }

        /// <summary>
        /// Lists the button keys for a call by state. "calling" gets hangup; "in_queue" and a hold
        /// placed by this user get answer and hangup; "active" gets hangup and hold. These states
        /// then add cancel_transfer for the call in transfer mode, bridge for any other call while
        /// transfer mode is on, or transfer otherwise. A hold placed by someone else gets only
        /// hangup, and any other state returns an empty list. For example, an active call during
        /// another call's transfer gets hangup, hold, bridge.
        /// </summary>
        public List<string> GetCallButtons(WebCall call)
        {
            List<string> activeCallButtons = new List<string>();
            try
            {
                if (call.State() == "calling")
                {
                    activeCallButtons.Add("hangup");
                    if (ProgramManager.InTransferMode != null && ProgramManager.InTransferMode.ID == call.ID)
                    {
                        activeCallButtons.Add("cancel_transfer");
                    }
                    else if (ProgramManager.InTransferMode != null)
                    {
                        activeCallButtons.Add("bridge");
                    }
                    else
                    {
                        activeCallButtons.Add("transfer");
                    }
                }
                else if (call.State() == "in_queue")
                {
                    activeCallButtons.Add("answer");
                    activeCallButtons.Add("hangup");
                    if (ProgramManager.InTransferMode != null && ProgramManager.InTransferMode.ID == call.ID)
                    {
                        activeCallButtons.Add("cancel_transfer");
                    }
                    else if (ProgramManager.InTransferMode != null)
                    {
                        activeCallButtons.Add("bridge");
                    }
                    else
                    {
                        activeCallButtons.Add("transfer");
                    }
                }
                else if (call.State() == "active")
                {
                    activeCallButtons.Add("hangup");
                    activeCallButtons.Add("hold");
                    if (ProgramManager.InTransferMode != null && ProgramManager.InTransferMode.ID == call.ID)
                    {
                        activeCallButtons.Add("cancel_transfer");
                    }
                    else if (ProgramManager.InTransferMode != null)
                    {
                        activeCallButtons.Add("bridge");
                    }
                    else
                    {
                        activeCallButtons.Add("transfer");
                    }
                }
                else if (call.State() == "hold" && call.MeHold)
                {
                    activeCallButtons.Add("answer");
                    activeCallButtons.Add("hangup");
                    if (ProgramManager.InTransferMode != null && ProgramManager.InTransferMode.ID == call.ID)
                    {
                        activeCallButtons.Add("cancel_transfer");
                    }
                    else if (ProgramManager.InTransferMode != null)
                    {
                        activeCallButtons.Add("bridge");
                    }
                    else
                    {
                        activeCallButtons.Add("transfer");
                    }
                }
                else if (call.State() == "hold" && !call.MeHold)
                {
                    activeCallButtons.Add("hangup");
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("GetCallButtons", ex, true);
            }
            return activeCallButtons;
        }

        /// <summary>
        /// Runs a button action. action is compared with the localized label from
        /// GetStringByKeyName, so callers pass the label, not the key. It returns false only for an
        /// unrecognized action, and returns true after a handled exception as well. "record" is
        /// accepted and does nothing.
        /// </summary>
        public bool ExecuteActiveCallAction(string action, WebCall call)
        {
            try
            {
                if (action == ProgramManager.MainHandler.GetStringByKeyName("answer"))
                {
                    // The pickup uses the PickupDevice entry when it is found, and otherwise sends
                    // an empty device name, shown as "All devices".
                    Devices.Device device = null;
                    List<Devices.Device> currentDevices = ProgramManager.DeviceHandler.Devices.ToList();
                    if (PickupDevice != null)
                    {
                        ProgramManager.DeviceHandler.DevicesMap.TryGetValue(PickupDevice, out device);
                    }
                    string devName = (device == null ? "All devices" : device.GetNameToDisplay());
                    ProgramManager.MainHandler.FlashInfo("Picking up call with " + devName, 2500);
                    ProgramManager.WebService.Begincall_pickup(call.ID, "", device == null ? "" : device.Name, new AsyncCallback(ProgramManager.CallHandler.call_pickupCompleted), null);
                }
                else if (action == ProgramManager.MainHandler.GetStringByKeyName("transfer"))
                {
                    ProgramManager.CallHandler.SetTransferMode(call);
                }
                else if (action == ProgramManager.MainHandler.GetStringByKeyName("hangup"))
                {
                    ProgramManager.WebService.Begincall_hangup(call.ID, new AsyncCallback(this.call_hangupCompleted), null);
                }
                else if (action == ProgramManager.MainHandler.GetStringByKeyName("record"))
                {
                    // nop
                }
                else if (action == ProgramManager.MainHandler.GetStringByKeyName("hold"))
                {
                    ProgramManager.WebService.Begincall_hold(call.ID, new AsyncCallback(this.call_holdCompleted), null);
                }
                else if (action == ProgramManager.MainHandler.GetStringByKeyName("bridge"))
                {
                    // Bridges the call in transfer mode with this call and leaves transfer mode
                    // straight away. call_bridgeCompleted also clears transfer mode when the
                    // answer comes back.
                    if (ProgramManager.InTransferMode != null)
                    {
                        ProgramManager.WebService.Begincall_bridge(ProgramManager.InTransferMode.ID, call.ID, new AsyncCallback(this.call_bridgeCompleted), null);
                        ProgramManager.CallHandler.SetTransferMode(null);
                    }
                }
                else if (action == ProgramManager.MainHandler.GetStringByKeyName("cancel_transfer"))
                {
                    // Leaving transfer mode also drops any attended call, through SetTransferMode.
                    ProgramManager.CallHandler.SetTransferMode(null);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("ExecuteActiveCallAction", ex, true);
            }
            return true;
        }
        #endregion //call_functions
	}

}
