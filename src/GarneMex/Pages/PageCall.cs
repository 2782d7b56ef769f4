/*
 * Abstract base for the call page: subclasses supply the UI operations declared abstract, and this
 * class adds the shared logic around them. Call logs are shown only when CallHandler.IsCallLogToMe
 * accepts them, and the UI work is queued through ProgramManager.MainHandler.Run. Hangup and
 * transfer requests go to ProgramManager's web service and call handler. LocalSearch waits on one
 * background thread until typing pauses, then fills the search list in stages: call logs, user
 * contacts, phonebook contacts, then phone contacts. A stage stops early when newer input arrives,
 * and waitHandle, currentSearch, stateChanged and searchThread are shared between LocalSearch
 * callers and that thread.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Threading;
using GarneMex.Calls;
using GarneMex.Contacts;

namespace GarneMex.Pages
{
    abstract public class PageCall
    {

        /// <summary>
        /// Starts signalled, which is why the search loop calls Reset before each WaitOne;
        /// LocalSearch calls Set to cut a pending 500 ms wait short when new text arrives.
        /// </summary>
        AutoResetEvent waitHandle = new AutoResetEvent(true);
        /// <summary>
        /// Read by ToggleKeyPadVisability to choose between CloseKeyPad and OpenKeyPad; nothing in
        /// this class assigns it, so it changes only if subclass code sets it.
        /// </summary>
        public bool keypadVisible = false;
        /// <summary>
        /// Non-null while a search thread is alive; the thread's finally block sets it back to
        /// null, so the next LocalSearch call starts a fresh thread.
        /// </summary>
        private Thread searchThread;
        private string currentSearch;
        /// <summary>
        /// Set by every LocalSearch call and cleared by the search thread once the text has
        /// settled; the stages check it so stale work stops and the outer loop reruns with the
        /// newer text.
        /// </summary>
        private bool stateChanged;

        public abstract void InitAbstract();
        public void Init()
        {
            InitAbstract();
        }
        public abstract void AddPhoneContactAbstract(PhoneContact pContact, bool isSearch);

        public void ToggleKeyPadVisability()
        {
            if (keypadVisible)
            {
                CloseKeyPad();
            }
            else
            {
                OpenKeyPad();
            }
        }
        protected abstract void AddCallLogToCallAbstract(CallLog callLog);
        protected abstract void AddCallLogToCallAbstract(int index, CallLog callLog);

        public void AddCallLogToCall(CallLog callLog)
        {
            // Logs not addressed to this user are dropped without any notice.
            if (ProgramManager.CallHandler.IsCallLogToMe(callLog))
            {
                ProgramManager.MainHandler.Run(() => AddCallLogToCallAbstract(callLog));
            }
        }
        public void AddCallLogToCall(int index, CallLog callLog)
        {
            if(ProgramManager.CallHandler.IsCallLogToMe(callLog))
            {
                ProgramManager.MainHandler.Run(() => AddCallLogToCallAbstract(index, callLog));
            }

        }

        public void ClearCallLogs()
        {
            // All three steps run in one MainHandler.Run, so the search list is cleared and hidden
            // before the call log itself is emptied.
            ProgramManager.MainHandler.Run(() =>
            {
                ClearSearchListAbstract();
                HideSearchList(true);
                ClearCallLogAbstract();
            });
        }
        protected abstract void RemoveCallLogAbstract(String callid);

        public void RemoveCallLog(String callid)
        {
            RemoveCallLogAbstract(callid);
        }
        protected abstract void RemoveCallLogsAbstract(List<Tuple<string, string>> id_date);
        public void RemoveCallLogs(List<Tuple<string, string>> id_date)
        {
            RemoveCallLogsAbstract(id_date);
        }

        public void KeyPadSearch(string value)
        {
            ProgramManager.MainHandler.ConnectedToInternet();
        }

        public abstract void SetNumberOnDisplay(string number);

        protected abstract void AddNumberToDisplay(string number);

        protected abstract void PhoneNumberButtonPressed(string number);

        protected abstract void PhoneNumberClear();

        public void HangupFocusedCall()
        {
            if (ProgramManager.CurrentCall != null)
            {
                // Nothing is sent when there is no current call; the reply is handled by
                // CallHandler.call_hangupCompleted.
                ProgramManager.WebService.Begincall_hangup(ProgramManager.CurrentCall.ID, ProgramManager.CallHandler.call_hangupCompleted, null);
            }
        }

        public void ToggleTransferModeWithActiveCall()
        {
            // Entering transfer mode passes the current call, which may itself be null; any
            // non-null InTransferMode is cleared by passing null.
            if (ProgramManager.InTransferMode == null)
            {
                ProgramManager.CallHandler.SetTransferMode(ProgramManager.CurrentCall);

            }
            else
            {
                ProgramManager.CallHandler.SetTransferMode(null);

            }

        }


        protected abstract void GoToPhonebook();

        public abstract void OpenKeyPad();

        public abstract void CloseKeyPad();

        /// <summary>
        /// Each call records the text and raises stateChanged; if a thread already exists, Set
        /// wakes it and this call returns at once. Example: typing "ab" and then "abc" within 500
        /// ms makes the inner loop wait again because the saved text differs, and only "abc" is
        /// searched once a full 500 ms passes with no change.
        /// </summary>
        public void LocalSearch(string newSearch)
        {
            currentSearch = newSearch;
            stateChanged = true;

            if (searchThread != null)
            {
                waitHandle.Set();
                return;
            }

            searchThread = ProgramManager.ThreadHandler.CreateThread(() =>
            {
                try
                {
                    string saveOldSearch = "";
                    while (stateChanged)
                    {
                        int iterations = 0;
                        // Loops in 500 ms steps until the text stays the same for one whole step;
                        // empty text skips the waiting entirely.
                        while (!String.IsNullOrEmpty(currentSearch) && (iterations == 0 || saveOldSearch != currentSearch))
                        {
                            iterations++;
                            saveOldSearch = currentSearch;

                            // Reset clears any earlier Set, including the initial signalled state,
                            // so WaitOne really waits unless new input arrives.
                            waitHandle.Reset();
                            waitHandle.WaitOne(500);
                        }

                        // Cleared before searching, so a LocalSearch call made during the stages
                        // below is noticed, breaks the running stage and makes the outer while
                        // loop repeat.
                        stateChanged = false;
                        ProgramManager.MainHandler.Run(() => { ClearSearchListAbstract(); });

                        // Empty input ends the thread right after clearing the list; finally then
                        // resets searchThread.
                        if (String.IsNullOrEmpty(saveOldSearch)) return;

                        Dictionary<string, string> searchResult = null;

                        if (!stateChanged)
                        {
                            // A match is shown only if its log is in CallLogsMap and addressed to
                            // this user; AddSearchResultAbstract is called on this thread, not
                            // through MainHandler.Run.
                            searchResult = ProgramManager.CallHandler.LocalSearch(saveOldSearch);
                            foreach (KeyValuePair<String, String> entry in searchResult)
                            {
                                if (stateChanged) break;
                                if (ProgramManager.CallHandler.CallLogsMap.ContainsKey(entry.Key) && ProgramManager.CallHandler.IsCallLogToMe(ProgramManager.CallHandler.CallLogsMap[entry.Key]))
                                {
                                    AddSearchResultAbstract(ProgramManager.SearchType.calllog, entry.Key, entry.Value);
                                }
                            }
                        }

                        if (!stateChanged)
                        {
                            searchResult = ProgramManager.ContactHandler.LocalSearch(saveOldSearch, ContactHandler.ContactType.User, 20);
                            foreach (KeyValuePair<String, String> entry in searchResult)
                            {
                                Console.WriteLine(entry.Key);
                                if (stateChanged) break;
                                AddSearchResultAbstract(ProgramManager.SearchType.userContact, entry.Key, entry.Value);
                            }

                        }

                        if (!stateChanged)
                        {
                            searchResult = ProgramManager.ContactHandler.LocalSearch(saveOldSearch, ContactHandler.ContactType.Phonebook, 20);
                            foreach (KeyValuePair<String, String> entry in searchResult)
                            {
                                if (stateChanged) break;
                                AddSearchResultAbstract(ProgramManager.SearchType.phoneBookContact, entry.Key, entry.Value);
                            }

                        }

                        if(!stateChanged)
                        {
                            List<PhoneContact> contacts = null;
                            // A null result adds nothing; contacts go to ProgramManager.PageCall
                            // rather than this instance, with isSearch set to true.
                            contacts = ProgramManager.ContactHandler.LoadPhoneContactsAbstract(saveOldSearch, ProgramManager.PageType.Call);

                            if (contacts != null)
                            {
                                foreach (PhoneContact pContact in contacts)
                                {
                                    if (stateChanged) break;
                                    ProgramManager.PageCall.AddPhoneContactAbstract(pContact, true);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The thread ends after reporting the exception, and finally still clears
                    // searchThread so later input can start a new search.
                    ProgramManager.ReportException("LocalSearch", e);
                }
                finally
                {
                    searchThread = null;
                }
            });

            searchThread.Start();
        }

        protected abstract void SearchCompleted(JsonValue parsedSearch);

        protected abstract void ClearSearchListAbstract();

        protected abstract void ClearCallLogAbstract();

        protected abstract void AddSearchResultAbstract(ProgramManager.SearchType type, string ID, string typeOfMatch);

        public abstract void HideSearchList(bool hide);
        public abstract void ShowSmsButtonAbstract(bool show);
    }
}
