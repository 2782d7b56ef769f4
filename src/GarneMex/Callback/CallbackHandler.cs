/*
 * Keeps local lists of callback categories and cases in step with the web service and mirrors case
 * changes onto ProgramManager.PageCallback. Init sets the case filter to open cases before the
 * subclass's InitAbstract runs. A category download feeds AlterCategories, which adds or updates
 * categories, queues event subscriptions for new ones, can drop ones no longer listed, then
 * refreshes UserCategories, which may queue a case reload. A case download bundles the case and
 * dashboard requests; AlterCases merges cases in server order and can drop stale ones.
 * WritingCategories and WritingCases serialise whole update and reset passes; locks on the
 * collections guard single edits.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;

namespace GarneMex.Callback
{
    public abstract class CallbackHandler
    {
        #region Public Variables

        /// <summary>
        /// When true, the next AlterCategories calls SubscribeAll, which covers every category plus
        /// case-notify and PBX events. It does this instead of sending only the new categories'
        /// subscriptions, then resets the flag.
        /// </summary>
        public bool CategoriesNeedsSubscribing;
        /// <summary>
        /// Mirrored by CaseMap, which is keyed by case id. AddCase, InsertCase and RemoveCase
        /// change both collections and PageCallback together, so all three stay in step.
        /// </summary>
        public List<CallbackCase> Cases = new List<CallbackCase>();
        public Dictionary<string, CallbackCase> CaseMap = new Dictionary<string, CallbackCase>();
        public List<CallbackCategory> Categories = new List<CallbackCategory>();
        public List<string> UserCategories = new List<string>(); // Categories the user is a member of
        /// <summary>
        /// Keyed by category id; AlterCategories uses it to tell a new category from a known one.
        /// </summary>
        public Dictionary<string, CallbackCategory> CategoryMap = new Dictionary<string, CallbackCategory>();
        /// <summary>
        /// Held across a whole AlterCategories or ResetCategories pass, apart from the lock on
        /// Categories itself. Monitor is re-entrant, so ResetCategories can keep it while its
        /// download runs AlterCategories on the same thread. WritingCases works the same way for
        /// cases.
        /// </summary>
        public readonly object WritingCases = new object();
        public readonly object WritingCategories = new object();
        /// <summary>
        /// Supplies the filter string, the order string and the Limit used when downloading and
        /// merging cases.
        /// </summary>
        public CallbackCaseFilter CurrentFilter = new CallbackCaseFilter();

        #endregion

        #region Abstract Methods

        public abstract void InitAbstract();

        #endregion

        #region Init

        public void Init()
        {
            // The filter is set before InitAbstract runs, so anything the subclass starts already
            // sees open-status filtering.
            CurrentFilter.CaseStatus = new string[] { "open" };
            InitAbstract();
        }

        #endregion

        #region Categories

        /// <summary>
        /// Membership is checked on a snapshot taken under the Categories lock, so UserIsMember
        /// runs without holding that lock. With no categories the result is an empty list.
        /// </summary>
        public List<string> GetCategoriesForUser(string user)
        {
            List<string> myCategories = new List<string>();

            List<CallbackCategory> categoriesCopy;
            lock (Categories)
            {
                categoriesCopy = Categories.ToList();
            }

            foreach (CallbackCategory cat in categoriesCopy)
            {
                if (cat.UserIsMember(user))
                {
                    myCategories.Add(cat.Id);
                }
            }

            return myCategories;
        }

        /// <summary>
        /// Compares the old and new membership as sets in both directions. For example, old {A,B}
        /// and new {B,A} count as the same, while old {A} and new {A,B} differ through the second
        /// loop. The list is replaced either way.
        /// </summary>
        private void UpdateUserCategories(bool resetCases) // So that if there's any cases where your category changed they are removed (needed for soft restart)
        {
            List<string> newUserCategories = GetCategoriesForUser(ProgramManager.Extension);
            lock (UserCategories)
            {
                bool same = true;
                foreach (string category in UserCategories)
                {
                    if (!newUserCategories.Contains(category))
                    {
                        same = false;
                    }
                }
                foreach (string category in newUserCategories)
                {
                    if (!UserCategories.Contains(category))
                    {
                        same = false;
                    }
                }


                // Cleared and refilled in place rather than reassigned, so the object used as the
                // lock stays the same for every caller.
                UserCategories.Clear();
                UserCategories.AddRange(newUserCategories);

                if (resetCases && !same)
                {
                    // The reload is queued on ThreadHandler rather than called inline. As a result
                    // it does not run under the UserCategories lock or inside the caller's
                    // WritingCategories pass.
                    ProgramManager.ThreadHandler.QueueAction(() =>
                    {
                        DownloadCases(true);
                    });
                }


            }


        }

        /// <summary>
        /// Returns false without any request when the callback_case_user right is missing, and
        /// false when the request throws. AlterCategories reports its own exceptions rather than
        /// rethrowing, so a true result only means the response arrived.
        /// </summary>
        public bool DownloadCategoriesAndSubscribe(string ids, bool cleanup, bool checkIfCasesNeedReload)
        {
            bool success = false;
            try
            {
                Console.WriteLine("DownloadCallbackCategoriesAndSubscribe");
                if (!ProgramManager.UserRights.GetRight(UserRights.Right.callback_case_user))
                {
                    Console.WriteLine("No callback_case_user rights");
                    return false;
                }

                string filter = "";
                if (ids != null && ids != "")
                {
                    // The ids text is spliced in verbatim as a JSON value. For example, ids
                    // ["3","7"] yields the body {"stripped_content":"yes","ids":["3","7"]}.
                    filter = ",\"ids\":" + ids;
                }

                string response = ProgramManager.WebService.get_callback_lists("{\"stripped_content\":\"yes\"" + filter + "}");
                Console.WriteLine(response);

                AlterCategories(response, cleanup, checkIfCasesNeedReload);
                success = true;
            }
            catch (System.Net.WebException webex)
            {
                success = false;
                ProgramManager.ReportException("DownloadCallbackCategoriesAndSubscribe", webex, true);
            }
            catch (Exception e)
            {
                success = false;
                ProgramManager.ReportException("DownloadCallbackCategoriesAndSubscribe", e, true);
            }
            return success;
        }



        /// <summary>
        /// The lists member is turned into text by ParseJsonValue and parsed a second time as an
        /// array. A known id updates its category. An unknown id creates the category, adds it and
        /// queues cl_update and cl_cases_update subscriptions for it.
        /// </summary>
        public void AlterCategories(string res, bool cleanup, bool checkIfCasesNeedReload)
        {
            System.Threading.Monitor.Enter(WritingCategories);
            try
            {
                Console.WriteLine("AlterCategories");
                // An early return here still passes through finally, which releases
                // WritingCategories.
                if (!ProgramManager.UserRights.GetRight(UserRights.Right.callback_case_user))
                {
                    Console.WriteLine("No callback_case_user rights");
                    return;
                }

                SubscriptionFactory unsubFactory = new SubscriptionFactory();
                SubscriptionFactory subFactory = new SubscriptionFactory();

                JsonValue json = JsonValue.Parse(res);
                if (json.ContainsKey("lists"))
                {
                    JsonValue allLists = JsonValue.Parse(ProgramManager.ParseJsonValue(json["lists"]));
                    List<string> ids = new List<string>();
                    foreach (JsonValue jsonList in allLists)
                    {
                        var id = (string)jsonList["id"];
                        ids.Add(id);
                        CallbackCategory cat;
                        if (!CategoryMap.TryGetValue(id, out cat))
                        {
                            // New Category
                            cat = new CallbackCategory(jsonList);
                            subFactory.CreateSubscription(SubscriptionFactory.EventTypes.cl_update, id);
                            subFactory.CreateSubscription(SubscriptionFactory.EventTypes.cl_cases_update, id);
                            AddCategory(cat);
                        }
                        else
                        {
                            // Old Category
                            cat.UpdateInfo(jsonList);
                        }
                    }

                    // Iterates a snapshot because RemoveCategory edits Categories. If the response
                    // lists no categories, every held category is removed.
                    if (cleanup)
                    {
                        List<CallbackCategory> categoriesCopy;
                        lock (Categories)
                        {
                            categoriesCopy = Categories.ToList(); // Can't change a foreach loop
                        }
                        foreach (CallbackCategory category in categoriesCopy)
                        {
                            string id = category.Id;
                            if (!ids.Contains(id))
                            {
                                RemoveCategory(category);
                            }
                        }
                    }

                    // Runs after cleanup, so removed categories no longer count toward membership.
                    // checkIfCasesNeedReload decides whether a changed membership queues a fresh
                    // case download.
                    UpdateUserCategories(checkIfCasesNeedReload);

                }

                // SubscribeAll already covers every category, including the ones just added, so in
                // that branch the per-category batch in subFactory is not sent.
                if (CategoriesNeedsSubscribing)
                {
                    SubscribeAll();
                    CategoriesNeedsSubscribing = false;
                }
                else
                {
                    subFactory.SendSubscriptions();
                }

                unsubFactory.SendUnSubscriptions();
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("Callback AlterCategories", e, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingCategories);
            }
        }
        #endregion

        #region Cases
        /// <summary>
        /// Sends get_callback_cases and get_callback_dashboard in one bundled request, both using
        /// the same filter string. Returns false on a missing right or any exception. A reply
        /// without a result member is skipped but still counts as success.
        /// </summary>
        public bool DownloadCases(bool update)
        {
            bool success = false;

            try
            {
                if (!ProgramManager.UserRights.GetRight(UserRights.Right.callback_case_user))
                {
                    Console.WriteLine("No callback_case_user rights");
                    return false;
                }

                string curFilter = CurrentFilter.FilterAsString();

                string caseMethod = "{\"method_name\":\"get_callback_cases\", \"parameters\":[\"" + curFilter + "\",\"" + CurrentFilter.OrderAsString() + "\"]}";
                string dashboardMethod = "{\"method_name\":\"get_callback_dashboard\", \"parameters\":[\"" + curFilter + "\"]}";

                string rawresponse = ProgramManager.WebService.bundled_method_request("[" + caseMethod + "," + dashboardMethod + "]");
                Console.WriteLine(rawresponse);
                JsonValue json = JsonValue.Parse(rawresponse);

                // The bundled reply holds each method's answer under its method name, and that
                // answer is JSON text parsed again.
                string caseResponse = ProgramManager.ParseJsonValue(json["get_callback_cases"]);
                Console.WriteLine(caseResponse);
                JsonValue caseJson = JsonValue.Parse(caseResponse);

                string dashboardResponse = ProgramManager.ParseJsonValue(json["get_callback_dashboard"]);
                Console.WriteLine(dashboardResponse);
                JsonValue dashboardJson = JsonValue.Parse(dashboardResponse);

                if (caseJson.ContainsKey("result"))
                {
                    AlterCases(ProgramManager.ParseJsonValue(caseJson["result"]), update); // update is basically cleanup
                }

                if (dashboardJson.ContainsKey("result"))
                {
                    JsonValue resultJson = JsonValue.Parse(ProgramManager.ParseJsonValue(dashboardJson["result"]));
                    // The dashboard result is itself JSON text; only its stats member is handed to
                    // the page.
                    ProgramManager.PageCallback.UpdateDashboard(ProgramManager.ParseJsonValue(resultJson["stats"]));
                }

                success = true;
            }
            catch (System.Net.WebException webex)
            {
                success = false;
                ProgramManager.ReportException("DownloadCases", webex, true);
            }
            catch (Exception e)
            {
                success = false;
                ProgramManager.ReportException("DownloadCases", e, true);
            }

            return success;
        }



        /// <summary>
        /// cases holds JSON text that is parsed again as an array. Cases already in CaseMap are
        /// updated in place and new ones are added. With cleanup, held cases absent from this
        /// response are removed. unverifiedCount is never changed here, so SetCaseCount always gets
        /// zero for it.
        /// </summary>
        public void AlterCases(string json, bool cleanup)
        {
            System.Threading.Monitor.Enter(WritingCases);
            try
            {
                Console.WriteLine("AlterCases");
                if (!ProgramManager.UserRights.GetRight(UserRights.Right.callback_case_user))
                {
                    Console.WriteLine("No callback_case_user rights");
                    return;
                }

                int unverifiedCount = 0;
                JsonValue cases = JsonValue.Parse(json);
                if (cases.ContainsKey("cases"))
                {
                    JsonValue allCases = JsonValue.Parse(ProgramManager.ParseJsonValue(cases["cases"]));

                    // Check if we need to insert them in order right here or if the web service went and ordered them
                    bool isInserting = true;
                    // With no cases held, appending in response order gives the same order that
                    // inserting would, so the plain add path is used.
                    if (Cases.Count == 0)
                    {
                        isInserting = false;
                    }


                    List<string> ids = new List<string>();
                    int index = 0;
                    foreach (JsonValue jsonCase in allCases)
                    {
                        var id = (string)jsonCase["id"];
                        ids.Add(id);
                        CallbackCase cc;
                        if (!CaseMap.TryGetValue(id, out cc))
                        {
                            // New Case
                            cc = new CallbackCase(jsonCase);


                            if (isInserting)
                            {
                                // index counts every case in the response, old and new, so it is
                                // the case's position in the server's order. For example, a new
                                // case listed third goes to index 2.
                                InsertCase(cc, index);
                            }
                            else
                            {
                                AddCase(cc);
                            }
                        }
                        else
                        {
                            // Old Case
                            cc.UpdateInfo(jsonCase);
                        }
                        index++;
                    }

                    // ids.Count is the size of this response, not the number of cases now held.
                    ProgramManager.PageCallback.SetCaseCount(ids.Count, unverifiedCount);

                    // For example, with Limit 50, receiving 30 cases hides the load-more button,
                    // while receiving exactly 50 shows it.
                    if (index < CurrentFilter.Limit)
                    {
                        // Less cases were sent to us, it must not be worth showing the load more button if it's lower than the limit
                        ProgramManager.PageCallback.ShowLoadMoreButtonAbstract(false);
                    }
                    else
                    {
                        // We we're maxed out on the cases we received, show the load more button
                        ProgramManager.PageCallback.ShowLoadMoreButtonAbstract(true);
                    }



                    // Iterates a snapshot because RemoveCase edits Cases; ids.Contains scans the
                    // whole id list for each held case.
                    if (cleanup)
                    {
                        // find ones that need to be removed
                        List<CallbackCase> casesCopy;
                        lock (Cases)
                        {
                            casesCopy = Cases.ToList();
                        }
                        foreach (CallbackCase cc in casesCopy)
                        {
                            string id = cc.Id;
                            if (!ids.Contains(id))
                            {
                                RemoveCase(cc.Id);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("Callback AlterCases", e, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingCases);
            }
        }


        #endregion

        #region Modifying collections

        /// <summary>
        /// Adds to the list first, so a duplicate id makes CategoryMap.Add throw after the category
        /// is already in Categories.
        /// </summary>
        public void AddCategory(CallbackCategory cat)
        {
            Categories.Add(cat);
            CategoryMap.Add(cat.Id, cat);
        }

        public void RemoveCategory(CallbackCategory cat)
        {
            Categories.Remove(cat);
            CategoryMap.Remove(cat.Id);
        }

        /// <summary>
        /// The view gets the same index as the list, so its order matches Cases. An index beyond
        /// Count throws from List.Insert. A duplicate id throws from CaseMap.Add after the list
        /// insert has happened.
        /// </summary>
        public void InsertCase(CallbackCase cc, int index)
        {
            lock (Cases)
            {
                Cases.Insert(index, cc);
            }
            lock (CaseMap)
            {
                CaseMap.Add(cc.Id, cc);
            }
            ProgramManager.PageCallback.InsertCase(cc, index);
        }

        public void AddCase(CallbackCase cc)
        {
            lock (Cases)
            {
                Cases.Add(cc);
            }
            lock (CaseMap)
            {
                CaseMap.Add(cc.Id, cc);
            }
            ProgramManager.PageCallback.AddCase(cc);
        }

        /// <summary>
        /// The view is told first, even for an id not in CaseMap. The model collections and
        /// cc.Remove are only touched for known ids.
        /// </summary>
        public void RemoveCase(string caseId)
        {
            ProgramManager.PageCallback.RemoveCase(caseId);

            CallbackCase cc;
            if (CaseMap.TryGetValue(caseId, out cc))
            {
                lock (Cases)
                {
                    Cases.Remove(cc);
                }
                lock (CaseMap)
                {
                    CaseMap.Remove(caseId);
                }
                cc.Remove();
            }
        }

        /// <summary>
        /// Returns true after updating a held case whose id matches json. An unknown id returns
        /// false and adds nothing.
        /// </summary>
        public bool UpdateCase(JsonValue json)
        {
            CallbackCase cc;
            if (CaseMap.TryGetValue(ProgramManager.ParseJsonValue(json["id"]), out cc))
            {
                cc.UpdateInfo(json);
                return true;
            }
            return false;
        }

        #endregion

        #region Resets

        /// <summary>
        /// soft is not read here. After clearing, every downloaded category is new, so each gets
        /// its subscriptions queued. UserCategories is not cleared, so the reload check compares
        /// against the membership held before the reset.
        /// </summary>
        public void ResetCategories(bool soft, bool downloadNewData)
        {
            System.Threading.Monitor.Enter(WritingCategories);

            try
            {

                lock (Categories)
                {
                    Categories.Clear();
                }
                lock (CategoryMap)
                {
                    CategoryMap.Clear();
                }
                if (downloadNewData)
                {
                    DownloadCategoriesAndSubscribe(null, false, true);
                }
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("Reseting callback categories", e, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingCategories);
            }
        }

        /// <summary>
        /// Clears the view before the model, zeroes the counts and, if asked, the dashboard. With
        /// downloadNewData it downloads with update false; because Cases is now empty, AlterCases
        /// appends in server order.
        /// </summary>
        public void ResetCases(bool soft, bool downloadNewData, bool resetDashboard)
        {
            System.Threading.Monitor.Enter(WritingCases);

            try
            {

                ProgramManager.PageCallback.ClearCasesAbstract();
                lock (Cases)
                {
                    Cases.Clear();
                }
                lock (CaseMap)
                {
                    CaseMap.Clear();
                }

                if (resetDashboard)
                {
                    ProgramManager.PageCallback.UpdateDashboardAbstract(0, 0, 0, 0);
                }

                ProgramManager.PageCallback.SetCaseCount(0, 0);

                if (downloadNewData)
                {
                    DownloadCases(false);
                }
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("Reseting callback cases", e, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(WritingCases);
            }
        }

        /// <summary>
        /// Categories are reset first. With downloadNewData, a membership change can also queue a
        /// case download on ThreadHandler, alongside the direct one in ResetCases.
        /// </summary>
        public void ResetAll(bool soft, bool downloadNewData)
        {
            ResetCategories(soft, downloadNewData);
            ResetCases(soft, downloadNewData, true);
        }
        #endregion

        #region Subscriptions
        /// <summary>
        /// Builds one batch: cl_update and cl_cases_update for each category in a snapshot,
        /// cl_case_notify keyed by the user's extension, and pbx_cls_changed for each PBX right.
        /// All of them are sent together.
        /// </summary>
        public void SubscribeAll()
        {
            SubscriptionFactory subc = new SubscriptionFactory();

            List<CallbackCategory> categoriesCopy;
            lock (Categories)
            {
                categoriesCopy = Categories.ToList();
            }
            foreach (CallbackCategory cat in categoriesCopy)
            {
                subc.CreateSubscription(SubscriptionFactory.EventTypes.cl_update, cat.Id);
                subc.CreateSubscription(SubscriptionFactory.EventTypes.cl_cases_update, cat.Id);
            }


            subc.CreateSubscription(SubscriptionFactory.EventTypes.cl_case_notify, ProgramManager.Extension);

            // Subscribe to pbx_cls_changed so we know when our pbx goes up or down
            foreach (string pbx in ProgramManager.WebSession.PbxRights)
            {
                subc.CreateSubscription(SubscriptionFactory.EventTypes.pbx_cls_changed, pbx);
            }

            subc.SendSubscriptions();

        }
        #endregion
    }
}
