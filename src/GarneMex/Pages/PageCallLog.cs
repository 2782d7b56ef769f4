/*
 * Provides the shared logic behind a call log page, while a subclass supplies the abstract hooks
 * that draw the list, date headers and popup. Adding and clearing entries goes through
 * ProgramManager.MainHandler.Run. Removing entries calls the hook directly. Opening a popup with
 * SetCalllogPopup stores the log in callLogInPopup, fills the popup and requests details from the
 * web service, passing the log along as async state. When the reply arrives,
 * get_detail_call_logCompleted updates that log and refreshes the popup only if it still shows the
 * same log.
 */
using System;
using System.Collections.Generic;
using GarneMex.Calls;
using Newtonsoft.Json;
using PhoneNumbers;
using GarneMex;
using GarneMex.Contacts;
using System.Json;


namespace GarneMex.Pages
{
    public abstract class PageCallLog
    {
        /// <summary>
        /// Set only by SetCalllogPopup. The call and save buttons read its OtherPartyNumber, so
        /// pressing either before any popup was set throws a null reference.
        /// </summary>
        public CallLog callLogInPopup;

        public abstract void InitAbstract();
        protected abstract void SetThePopup(CallLog callLog);

        /// <summary>
        /// Fill detail information in call log and call log popup
        /// </summary>
        protected abstract void SetDetailInCallLog();
        protected abstract void AddCallLogAbstract(CallLog callLog);
        protected abstract void AddCallLogAbstract(int index, CallLog callLog);
        protected abstract void AddCallLogDateAbstract(string date);
        protected abstract void AddCallLogDateAbstract(string date, int index);
        public abstract void UpdateThePopup(CallLog callLog);
        protected abstract void ClearCallLogDateAbstract();
        protected abstract void ClearCallLogAbstract();
        protected abstract void RemoveCallLogAbstract(string callid, string date);
        protected abstract void RemoveCallLogsAbstract(List<Tuple<string, string>> id_date);

        public void Init()
        {
            InitAbstract();
        }

        protected void CallNumberInCallLogButton()
        {
            Console.WriteLine("Call number in call log");
            ProgramManager.CallHandler.CallNumber(callLogInPopup.OtherPartyNumber);
        }

        protected void SaveNumberInCallLogButton()
        {
            ProgramManager.ContactHandler.SaveNumberToPhoneAbstract(callLogInPopup.OtherPartyNumber);
        }

        public void ClearCallLogDates()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                ClearCallLogDateAbstract();
            });
        }

        public void ClearCallLogs()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                ClearCallLogAbstract();
            });
        }

        public void AddCallLog(CallLog callLog)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                // The date header key is the text before the first space of AnsweredDate, or the
                // whole string if it has no space. The header is added before its entry.
                AddCallLogDateAbstract(callLog.AnsweredDate.Split(' ')[0]);
                AddCallLogAbstract(callLog);
            });
        }

        public void AddCallLog(int index, CallLog callLog)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                // Same as the appending overload, but the header and the entry are both placed at
                // index.
                AddCallLogDateAbstract(callLog.AnsweredDate.Split(' ')[0], index);
                AddCallLogAbstract(index, callLog);
            });
        }


        /// <summary>
        /// Unlike the add and clear methods, removal calls the hook directly on the caller's thread
        /// rather than through MainHandler.Run.
        /// </summary>
        public void RemoveCallLog(string callid, string date)
        {
            RemoveCallLogAbstract(callid, date);
        }

        public void RemoveCallLogs(List<Tuple<string, string>> id_date)
        {
            RemoveCallLogsAbstract(id_date);
        }

        public void SetCalllogPopup(CallLog callLog)
        {
            if (callLog != null)
            {
                callLogInPopup = callLog;
                SetThePopup(callLog);
                // The log itself travels as the async state, so the completion knows which log a
                // reply belongs to even if another popup was opened meanwhile.
                ProgramManager.WebService.Beginget_detail_call_log(callLog.CallId, get_detail_call_logCompleted, callLog);
            }
            else
            {
                Console.WriteLine("WARNING: Missing CallLog object in SetCalllogPopup function");
            }
        }

        /// <summary>
        /// Update Call log's detail information after call log was made
        /// and send the detailed info back in string in args
        /// </summary>
        public void get_detail_call_logCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("get_detail_call_logCompleted");
                string Result = ProgramManager.WebService.Endget_detail_call_log(ar);
                CallLog requested = ar.AsyncState as CallLog;
                // A null reply, or a state that is not a CallLog, ends the handler quietly, and
                // the popup keeps only its basic info.
                if (Result != null && requested != null)
                {
                    Console.WriteLine("args: " + Result);
                    JsonValue detail = JsonValue.Parse(Result);
                    ProgramManager.MainHandler.Run(delegate
                    {
                        requested.UpdateDetailInfo(detail);
                        // This is a reference comparison, so a late reply for a log that has left
                        // the popup still updates that log's data but does not redraw the popup.
                        if (requested == callLogInPopup)
                        {
                            SetDetailInCallLog();
                        }
                    });
                }
            }
            catch(Exception ex)
            {
                // Parse errors and exceptions thrown by the End call both land here, and nothing
                // in the popup changes.
                ProgramManager.ReportException("DetailCallLogCompleted", ex, true);
            }
        }
    }
}
