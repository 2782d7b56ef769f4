/*
 * Drives a callback case page: public methods start web service requests for a case, and matching
 * Completed handlers read the JSON reply, while abstract hooks left to a subclass draw the list,
 * popup and dashboard. Every request except CallCase calls HideLoadingBar() first, and every
 * handler calls HideLoadingBar(true) in its finally block, so the pair closes even after errors or
 * early returns. A reply object with an "error" key shows a localized failure message; otherwise
 * the first entry of its "cases" array goes to CallbackHandler.UpdateCase, or, for delete, the
 * case is removed by id. Paging and filtered loads run through ThreadHandler and change
 * CallbackHandler.CurrentFilter.
 */
using System;
using System.Linq;
using GarneMex.Calls;
using GarneMex.Callback;
using Newtonsoft.Json;
using System.Json;

namespace GarneMex.Pages
{
    public abstract class PageCallback
    {
        /// <summary>
        /// Guards LoadCasesWithFilter so that only one filtered load is queued at a time. It is set
        /// before queuing and cleared in that job's finally block.
        /// </summary>
        private bool loadingWithFilter = false;
        public bool LoadingWithFilter
        {
            get { return this.loadingWithFilter; }
        }

        protected abstract void SetThePopup(CallbackCase cc);
        protected abstract void UpdateThePopup(CallbackCase cc);
        public abstract void ShowLoadMoreButtonAbstract(bool show);
        public abstract void SetCaseCount(int caseDownloaded, int total);
        public abstract void ShowFilterPopup();
        public abstract void ShowCategoryPopup();
        public abstract void SetFilter(string filter);
        public abstract void ClearFilter();
        public abstract void AddCaseAbstract(CallbackCase cc);
        public abstract void InsertCaseAbstract(CallbackCase cc, int index);
        public abstract void RemoveCaseAbstract(string caseId);
        public abstract void UpdateDashboardAbstract(int myCases, int openCases, int todayCases, int yesterdayCases);
        public abstract void ClearCasesAbstract();
        public abstract void InitAbstract();
        protected abstract void PlayAttachmentAbstract(Attachment attachment);

        public void Init()
        {
            InitAbstract();
        }

        /// <summary>
        /// Completes the preload request started by CallCase on newer servers. The dial action
        /// passed as state runs only when the reply carries no error, so a rejected preload never
        /// places the call.
        /// </summary>
        public void callback_case_preload_callCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("take_callback_caseCompleted");
                // End rethrows any failure of the request itself, and the catch below reports it.
                string Result = ProgramManager.WebService.Endcallback_case_preload_call(ar);
                if (Result != null)
                {
                    Console.WriteLine(Result);
                    JsonValue val = JsonValue.Parse(Result);

                    // Only a JSON object is checked for "error". An array or primitive reply falls
                    // through to updateCaseOnWsResult, which returns early on anything without a
                    // "cases" key.
                    if (val.JsonType == JsonType.Object && val.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(val["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_call_case"), error);
                    }
                    else
                    {
                        updateCaseOnWsResult(val);

                        // The state is the caller's optional continuation. It runs after the case
                        // has been updated, and only on success.
                        if (ar.AsyncState != null && ar.AsyncState is Action)
                        {
                            Action a = (Action)ar.AsyncState;
                            a();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("callback_case_preload_callCompleted", ex, true);
            }
            finally
            {
                // This closes the loading bar even when the reply was null, an error or
                // unparsable.
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// This function is triggered when take_callback_case web service function call is complete, and it 
        /// check if take success or not. If take success, it will update that callback case
        /// </summary>
        public void take_callback_caseCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("take_callback_caseCompleted");
                // Mirrors the preload handler: on success the case is refreshed from the reply,
                // and then the Action given to TakeCase, if any, is invoked.
                string Result = ProgramManager.WebService.Endtake_callback_case(ar);
                if (Result != null)
                {
                    Console.WriteLine(Result);
                    JsonValue val = JsonValue.Parse(Result);

                    if (val.JsonType == JsonType.Object && val.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(val["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_take_case"), error);
                    }
                    else
                    {
                        updateCaseOnWsResult(val);

                        if (ar.AsyncState != null && ar.AsyncState is Action)
                        {
                            Action a = (Action)ar.AsyncState;
                            a();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("take_callback_caseCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// This function is triggered when resign_callback_case web service function call is complete, and it 
        /// check if resign success or not. If resign success, it will update that callback case
        /// </summary>
        public void resign_callback_caseCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("resign_callback_caseCompleted");
                // Resign, close, reopen and comment handlers differ only in the web service End
                // call and the message key. None of them passes a continuation.
                string Result = ProgramManager.WebService.Endresign_callback_case(ar);
                if (Result != null)
                {
                    Console.WriteLine(Result);
                    JsonValue val = JsonValue.Parse(Result);

                    if (val.JsonType == JsonType.Object && val.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(val["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_resign_case"), error);
                    }
                    else
                    {
                        updateCaseOnWsResult(val);
                    }
                }
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("resign_callback_caseCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// This function is triggered when close_callback_case web service function call is complete, and it 
        /// check if close success or not. If close success, it will update that callback case
        /// </summary>
        public void close_callback_caseCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("close_callback_caseCompleted");
                string Result = ProgramManager.WebService.Endclose_callback_case(ar);
                if (Result != null)
                {
                    Console.WriteLine(Result);
                    JsonValue val = JsonValue.Parse(Result);

                    if (val.JsonType == JsonType.Object && val.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(val["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_close_case"), error);
                    }
                    else
                    {
                        updateCaseOnWsResult(val);
                    }
                }
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("close_callback_caseCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// This function is triggered when reopen_callback_case web service function call is complete, and it 
        /// check if reopen success or not. If reopen success, it will update that callback case
        /// </summary>
        public void reopen_callback_caseCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("reopen_callback_caseCompleted");
                string Result = ProgramManager.WebService.Endreopen_callback_case(ar);
                if (Result != null)
                {
                    Console.WriteLine(Result);
                    JsonValue val = JsonValue.Parse(Result);

                    if (val.JsonType == JsonType.Object && val.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(val["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_reopen_case"), error);
                    }
                    else
                    {
                        updateCaseOnWsResult(val);
                    }
                }
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("reopen_callback_caseCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// This function is triggered when delete_callback_case web service function call is complete, and it 
        /// check if deletion success or not. If deletion success, it will remove that card from card holder
        /// </summary>
        public void delete_callback_caseCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("delete_callback_caseCompleted");
                string Result = ProgramManager.WebService.Enddelete_callback_case(ar);
                if (Result != null)
                {
                    Console.WriteLine(Result);
                    JsonValue val = JsonValue.Parse(Result);

                    if (val.JsonType == JsonType.Object && val.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(val["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_delete_case"), error);
                    }
                    else
                    {
                        // A successful reply without "delete_id" returns here, and the finally
                        // block still hides the loading bar. The case then stays in the list.
                        if (!val.ContainsKey("delete_id"))
                        {
                            return;
                        }
                        string delete_id = ProgramManager.ParseJsonValue(val["delete_id"]);
                        // Removal goes through CallbackHandler rather than RemoveCaseAbstract
                        // directly, so the handler can drop the case from its own collection.
                        ProgramManager.CallbackHandler.RemoveCase(delete_id);
                    }
                }
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("delete_callback_caseCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        

        /// <summary>
        /// This function is triggered when add_callback_case_comment web service function call is complete, and it 
        /// check if adding the comment succeeded or not. If it succeeded, it will update that callback case
        /// </summary>
        public void add_callback_case_commentCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("add_callback_case_commentCompleted");
                string Result = ProgramManager.WebService.Endadd_callback_case_comment(ar);
                if (Result != null)
                {
                    Console.WriteLine(Result);
                    JsonValue val = JsonValue.Parse(Result);

                    if (val.JsonType == JsonType.Object && val.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(val["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_add_comment"), error);
                    }
                    else
                    {
                        updateCaseOnWsResult(val);
                    }
                }
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("add_callback_case_commentCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// This function is triggered when save_callback_lists_membership web service function call is complete, and it 
        /// check if saving success or not. 
        /// </summary>
        public void save_callback_lists_membershipCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("save_callback_lists_membershipCompleted");
                // A successful save reply is not read further; only an "error" key produces
                // visible feedback.
                string Result = ProgramManager.WebService.Endsave_callback_lists_membership(ar);
                if (Result != null)
                {
                    Console.WriteLine(Result);
                    JsonValue val = JsonValue.Parse(Result);

                    if (val.JsonType == JsonType.Object && val.ContainsKey("error"))
                    {
                        string error = ProgramManager.ParseJsonValue(val["error"]);
                        Console.WriteLine(error);
                        ProgramManager.MainHandler.ShowErrorMessage(ProgramManager.MainHandler.GetStringByKeyName("failed_to_save_membership"), error);
                    }
                }
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("save_callback_lists_membershipCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        public void InsertCase(CallbackCase cc, int index)
        {
            InsertCaseAbstract(cc, index);
        }

        public void AddCase(CallbackCase cc)
        {
            AddCaseAbstract(cc);
        }

        public void RemoveCase(string caseId)
        {
            RemoveCaseAbstract(caseId);
        }

        /// <summary>
        /// Expects an object whose "total", "today", "yesterday" and "my" fields each turn into
        /// JSON text that is parsed again. The counts are taken from "open", "total", "total" and
        /// "owner" of those inner objects. A missing key or non-numeric text throws, which is
        /// reported, and the dashboard is left unchanged.
        /// </summary>
        public void UpdateDashboard(string json)
        {
            try
            {
                Console.WriteLine("UpdateDashboard");
                Console.WriteLine(json);
                JsonValue val = JsonValue.Parse(json);
                string total = ProgramManager.ParseJsonValue(val["total"]);
                string today = ProgramManager.ParseJsonValue(val["today"]);
                string yesterday = ProgramManager.ParseJsonValue(val["yesterday"]);
                string my = ProgramManager.ParseJsonValue(val["my"]);
                JsonValue jsonTotal = JsonValue.Parse(total);
                JsonValue jsonToday = JsonValue.Parse(today);
                JsonValue jsonYesterday = JsonValue.Parse(yesterday);
                JsonValue jsonMy = JsonValue.Parse(my);
                int openCases = ProgramManager.ParseJsonValueToInt(jsonTotal["open"]);
                int todayCases = ProgramManager.ParseJsonValueToInt(jsonToday["total"]);
                int yesterdayCases = ProgramManager.ParseJsonValueToInt(jsonYesterday["total"]);
                int myCases = ProgramManager.ParseJsonValueToInt(jsonMy["owner"]);
            // The argument order differs from the parse order: my, open, today, then yesterday.
            UpdateDashboardAbstract(myCases, openCases, todayCases, yesterdayCases);
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("UpdateDashboard", ex, true);
            }
        }

        public void TakeCase(CallbackCase cc, Action callback = null)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            // The id is wrapped in double quotes so that it is sent as a JSON string literal. The
            // other case requests below do the same.
            ProgramManager.WebService.Begintake_callback_case("\"" + cc.Id + "\"", take_callback_caseCompleted, callback);
        }

        public void CallCase(CallbackCase cc, string destination, Action callback = null)
        {
            // Servers at PBX version 3.7.6 or later are asked to preload the case before the
            // number is dialled, and the dial runs as the completion's continuation. Older servers
            // just dial.
            if (ProgramManager.WebSession.HasPbxVersion(3, 7, 6))
            {
                Action dialNumber = delegate ()
                {
                    ProgramManager.CallHandler.CallNumber(destination);
                };
                ProgramManager.WebService.Begincallback_case_preload_call("\"" + cc.Id + "\"", "\"" + destination + "\"", callback_case_preload_callCompleted, dialNumber);
            }
            else
            {
                ProgramManager.CallHandler.CallNumber(destination);
            }
        }

        public void ResignCase(CallbackCase cc)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            ProgramManager.WebService.Beginresign_callback_case("\"" + cc.Id + "\"", resign_callback_caseCompleted, null);
        }

        public void CloseCase(CallbackCase cc)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            ProgramManager.WebService.Beginclose_callback_case("\"" + cc.Id + "\"", close_callback_caseCompleted, null);
        }

        public void ReopenCase(CallbackCase cc)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            ProgramManager.WebService.Beginreopen_callback_case("\"" + cc.Id + "\"", reopen_callback_caseCompleted, null);
        }

        public void DeleteCase(CallbackCase cc)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            ProgramManager.WebService.Begindelete_callback_case("\"" + cc.Id + "\"", delete_callback_caseCompleted, null);
        }

        public void AddComment(string ccId, string text)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            //comment format: {\"title\":\"\", \"text\":\"Comment Message\"}
            ProgramManager.WebService.Beginadd_callback_case_comment("\"" + ccId + "\"", "{\"title\":\"\", \"text\":" + JsonConvert.ToString(text ?? "") + "}", add_callback_case_commentCompleted, null);
        }

        public void SaveMemberShip(string[] lists)
        {
            //list format: ["callbackkey1", "callbackkey2", "callbackkey3", ...]
            string args;
            // The empty case needs its own branch: joining an empty array would give "[\"\"]", a
            // list holding one empty key. For example, {"a","b"} becomes ["a","b"]. A null array
            // throws here.
            if (lists.Length > 0)
            {
                args = "[\"" + String.Join("\",\"", lists) + "\"]";
            }
            else
            {
                args = "[]";
            }
            Console.WriteLine(args);
            ProgramManager.MainHandler.HideLoadingBar();
            ProgramManager.WebService.Beginsave_callback_lists_membership(args, save_callback_lists_membershipCompleted, null);
        }

        /// <summary>
        /// This function read the return value after a web service function call to update the corresponding values in 
        /// case, then update case popup and case card
        /// </summary>
        private void updateCaseOnWsResult(JsonValue val)
        {
            // Replies without "cases" leave every case untouched.
            if (!val.ContainsKey("cases"))
            {
                return;
            }
            string value = ProgramManager.ParseJsonValue(val["cases"]);
            // If the text is not a JSON array, the as cast yields null and Count throws. The
            // calling handler's catch then reports it.
            JsonArray cases = JsonValue.Parse(value) as JsonArray;
            if (cases.Count > 0)
            {
                // Only the first case of the reply is applied; any further entries are ignored.
                string caseInfo = ProgramManager.ParseJsonValue(cases[0]);
                ProgramManager.CallbackHandler.UpdateCase(JsonValue.Parse(caseInfo));
            }
        }

        public void UpdateCallbackCasePopup(CallbackCase cc)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                UpdateThePopup(cc);
            });
        }

        public void SetCallbackCasePopup(CallbackCase cc)
        {
            if (cc != null)
            {
                // SetThePopup runs on the caller's thread, while the follow-up UpdateThePopup goes
                // through MainHandler.Run.
                SetThePopup(cc);
                UpdateCallbackCasePopup(cc);
            }
            else
            {
                Console.WriteLine("WARNING: Missing CallbackCase object in SetCallbackCasePopup function");
            }
        }

        // Plays a case attachment; the player fetches its audio from the server with the HTTP credentials.
        public void RetrieveAttachment(int id)
        {
            // Searches the attachments of all loaded cases and takes the first with a matching id.
            // An unknown id does nothing.
            Attachment attachment = ProgramManager.CallbackHandler.Cases.SelectMany(c => c.Attachments).FirstOrDefault(a => a.Id == id);
            if (attachment != null)
                ProgramManager.MainHandler.Run(() => PlayAttachmentAbstract(attachment));
        }

        // Plays the voicemail (first attachment) of the case whose main contact is number.
        public void RetrieveVoiceMail(string number)
        {
            // MainContact must equal number exactly as a string, so a differently formatted number
            // finds no case and nothing plays.
            CallbackCase cc = ProgramManager.CallbackHandler.Cases.FirstOrDefault(c => c.MainContact == number && c.Attachments.Count > 0);
            if (cc != null)
                ProgramManager.MainHandler.Run(() => PlayAttachmentAbstract(cc.Attachments[0]));
        }

        /// <summary>
        /// With async true the work is queued on ThreadHandler and the method returns at once.
        /// Otherwise it downloads on the caller's thread.
        /// </summary>
        public void LoadMoreCases(int extraCases, bool async)
        {
            if (async)
            {
                ProgramManager.ThreadHandler.QueueAction(delegate ()
                {
                    loadMoreCases(extraCases);
                });
            }
            else
            {
                loadMoreCases(extraCases);
            }
        }

        private void loadMoreCases(int extraCases)
        {
            try
            {
                ProgramManager.MainHandler.HideLoadingBar();
                // The limit grows cumulatively. For example, a limit of 50 with extraCases 25
                // becomes 75, and the download is then repeated with the larger limit.
                ProgramManager.CallbackHandler.CurrentFilter.Limit += extraCases;
                ProgramManager.CallbackHandler.DownloadCases(true);
            }
            catch(Exception ex)
            {
                ProgramManager.ReportException("loadMoreCases", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        public bool LoadCasesWithFilter(CallbackCaseFilter filter)
        {
            // A second call while a filtered load is pending is refused with false. Nothing is
            // cleared or queued.
            if (loadingWithFilter)
            {
                return false;
            }
            loadingWithFilter = true;
            // ClearFilter runs on the calling thread before the job is queued. The new filter is
            // assigned only inside the queued job.
            ClearFilter();
            ProgramManager.ThreadHandler.QueueAction(delegate ()
            {
                try
                {
                    ProgramManager.MainHandler.HideLoadingBar();
                    ProgramManager.CallbackHandler.CurrentFilter = filter;
                    ProgramManager.CallbackHandler.ResetCases(false, true, false);
                }
                catch(Exception ex)
                {
                    ProgramManager.ReportException("LoadCasesWithFilter", ex, true);
                }
                finally
                {
                    // Resetting the flag in finally lets a later filter load start even if this
                    // one threw.
                    loadingWithFilter = false;
                    ProgramManager.MainHandler.HideLoadingBar(true);
                }
            });
            // True means the load was queued, not that it finished or succeeded.
            return true;
        }

        /// <summary>
        /// Maps a case's color code to localized text: 0 reads "more than 30 min left", 1 "less
        /// than 30 min left", 2 "in range", 3 "past due", and every value above 3 reads "more than
        /// 30 min late". For example, both 4 and 9 give the late text, and any negative value gives
        /// "not time critical".
        /// </summary>
        public string GetCaseColorText(int caseColorInt)
        {
            string color = "";
            if (caseColorInt == 0)
            {
                color = ProgramManager.MainHandler.GetStringByKeyName("more_than") + "  30 " + ProgramManager.MainHandler.GetStringByKeyName("min_left"); 
            }
            else if (caseColorInt == 1)
            {
                color = ProgramManager.MainHandler.GetStringByKeyName("less_than") + "  30 " + ProgramManager.MainHandler.GetStringByKeyName("min_left");
            }
            else if (caseColorInt == 2)
            {
                color = ProgramManager.MainHandler.GetStringByKeyName("in_range");
            }
            else if (caseColorInt == 3)
            {
                color = ProgramManager.MainHandler.GetStringByKeyName("past_due");
            }
            else if (caseColorInt > 3)
            {
                color = ProgramManager.MainHandler.GetStringByKeyName("more_than") + "  30 " + ProgramManager.MainHandler.GetStringByKeyName("min_late"); 
            }
            else//caseColorInt < 0
            {
                color = ProgramManager.MainHandler.GetStringByKeyName("not_time_critical");
            }
            return color;
        }
    }
}
