/*
 * Provides the base for the contacts page: groups, contacts, favorites, the contact-card popup and
 * a live local search. Favorite changes go through the web service, and their callbacks update the
 * contact under the ContactHandler.WritingToContacts lock. A contact whose group is not yet known
 * is held in tmpGroupMappings until AddGroup brings that group in. The popup target lives in
 * ContactHandler as either contactInPopup or phoneContactInPopup, and setting one clears the
 * other. Search runs on one background thread that waits for typing to pause, using the fields
 * currentSearch and stateChanged and an AutoResetEvent shared with LocalSearch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Json;
using System.Threading;
using PhoneNumbers;
using GarneMex.Contacts;

namespace GarneMex.Pages
{
    public abstract class PageExtensions
    {
        /// <summary>
        /// Maps a group ID to the contact IDs that named that group before it was in UserGroupMap.
        /// AddContact fills it, and AddGroup drains it.
        /// </summary>
        public Dictionary<string, List<string>> tmpGroupMappings = new Dictionary<string, List<string>>();
        /// <summary>
        /// Created signaled, but the search thread resets it before each wait. LocalSearch sets it
        /// to wake the thread when a new query comes in.
        /// </summary>
        private AutoResetEvent waitHandle = new AutoResetEvent(true);
        /// <summary>
        /// Non-null while a search thread is running, and set back to null in that thread's finally
        /// block. LocalSearch uses this to decide whether to start a new thread or wake the current
        /// one.
        /// </summary>
        private Thread searchThread = null;
        private Thread sortThread = null;
        /// <summary>
        /// The latest query, written by LocalSearch and read by the search thread.
        /// </summary>
        private string currentSearch = null;
        /// <summary>
        /// Set true by every LocalSearch call. The search thread clears it once the query has
        /// settled. If it becomes true again during a search, the remaining results are dropped and
        /// the outer loop runs again for the new query.
        /// </summary>
        private bool stateChanged = false;

        public abstract void InitAbstract();
        public void Init()
        {
            InitAbstract();
        }

        /// <summary>
        /// The reply is used as a key into UserContactsMap only if it starts with "extension";
        /// other replies are ignored. The lock is held while the contact, the favorite group and
        /// the group order are updated, and the finally block releases it even if one of those
        /// calls throws.
        /// </summary>
        public void favorite_contactCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("favorite_contactCompleted");
                string response = ProgramManager.WebService.Endfavorite_contact(ar);
                if (response != null && response.StartsWith("extension"))
                {
                    Monitor.Enter(ProgramManager.ContactHandler.WritingToContacts);
                    try
                    {
                        Contact c = null;
                        if (ProgramManager.ContactHandler.UserContactsMap.TryGetValue(response, out c))
                        {
                            c.Favorite = true;
                        }
                        // TryGetValue leaves c null when the key is missing, so this test is the
                        // same as "the contact was found".
                        if (c != null)
                        {
                            ProgramManager.PageExtensions.AddContactToGroupAbstract(c, "favorite");
                            c.NotifyChange();
                            ReOrderGroup("favorite");
                        }
                    }
                    finally
                    {
                        Monitor.Exit(ProgramManager.ContactHandler.WritingToContacts);
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("favorite_contactCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// The mirror of favorite_contactCompleted: it clears Favorite, removes the contact from
        /// the "favorite" group and reorders that group, under the same lock and the same
        /// "extension" prefix check.
        /// </summary>
        public void unfavorite_contactCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("unfavorite_contactCompleted");
                string response = ProgramManager.WebService.Endunfavorite_contact(ar);
                if (response != null && response.StartsWith("extension"))
                {
                    Monitor.Enter(ProgramManager.ContactHandler.WritingToContacts);
                    try
                    {
                        Contact c = null;
                        if (ProgramManager.ContactHandler.UserContactsMap.TryGetValue(response, out c))
                        {
                            c.Favorite = false;
                        }
                        if (c != null)
                        {
                            RemoveContactFromGroupAbstract(c, "favorite");
                            c.NotifyChange();
                            ReOrderGroup("favorite");
                        }
                    }
                    finally
                    {
                        Monitor.Exit(ProgramManager.ContactHandler.WritingToContacts);
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("unfavorite_contactCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// Only completes the asynchronous call and hides the loading bar; the reply is not
        /// inspected.
        /// </summary>
        public void update_photoCompleted(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("unfavorite_contactCompleted");
                string response = ProgramManager.WebService.Endupdate_photo(ar);
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("update_photoCompleted", ex, true);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// Does nothing here; a subclass overrides it if it needs to.
        /// </summary>
        public virtual void LoadPhoneBook()
        {
        }

        public void RedrawAllExtensions()
        {
            Console.WriteLine("Redrawing all extensions");
            // Both steps run inside one delegate, so the clear always finishes before the redraw
            // starts.
            ProgramManager.MainHandler.Run(delegate
            {
                ClearAllContactsAbstract(ContactHandler.ContactType.All);
                DrawAllContactsAbstract();
            });
        }

        /// <summary>
        /// Adds the group first, then attaches any contacts that were waiting for it. For example,
        /// if contact "a" listing group "g1" was added before g1 existed, tmpGroupMappings["g1"]
        /// holds ["a"]; AddGroup(g1) puts "a" in g1 and leaves an empty list under "g1".
        /// </summary>
        public void AddGroup(Group group)
        {
            AddGroupAbstract(group);
            if (tmpGroupMappings.ContainsKey(group.ID))
            {
                // Iterates over a copy because each pass removes the entry from the original list.
                List<string> contacts = tmpGroupMappings[group.ID].ToList();
                foreach (string con in contacts)
                {
                    Contact c = null;
                    if (ProgramManager.ContactHandler.UserContactsMap.TryGetValue(con, out c))
                    {
                        AddContactToGroupAbstract(c, group.ID);
                    }else
                    {
                        Console.WriteLine("AddGroup: Contact in tmpGroupMappings but ot in UserContactsMap");
                    }
                    // The ID is removed even when the contact is no longer in UserContactsMap, so
                    // a missing contact is not retried.
                    tmpGroupMappings[group.ID].Remove(con);
                }
            }
        }

        public void RemoveGroup(Group group)
        {
            RemoveGroupAbstract(group);
        }

        public void ClearGroups()
        {
            ClearGroupsAbstract();
        }
        protected abstract void AddGroupAbstract(Group group);
        protected abstract void RemoveGroupAbstract(Group group);
        protected abstract void ClearGroupsAbstract();

        public abstract void ReOrderGroupsAbstract();

        protected abstract void AddContactAbstract(Contact contact);

        public abstract void ReOrderGroup(string group);

        public void ClearAllContacts(ContactHandler.ContactType type)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                ClearAllContactsAbstract(type);
            });
        }

        /// <summary>
        /// Queues one removal per contact, then one search-list clear, on MainHandler.Run. Each
        /// delegate captures its own loop variable, so each removes the right contact.
        /// </summary>
        public void ClearContacts(List<Contact> contacts)
        {
            foreach (Contact c in contacts)
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    RemoveContactAbstract(c);
                });
            }
            ProgramManager.MainHandler.Run(ClearSearchListAbstract);
        }
        protected abstract void ClearAllContactsAbstract(ContactHandler.ContactType type);
        protected abstract void RemoveContactAbstract(Contact contact);
        protected abstract void DrawAllContactsAbstract();

        /// <summary>
        /// The contact is added to the page before its groups are linked. If the group loop throws,
        /// the exception is reported and the contact stays added, with only part of its groups
        /// linked.
        /// </summary>
        public void AddContact(Contact contact)
        {
            Console.WriteLine("AddContact " + contact.Name);
            AddContactAbstract(contact);
            try
            {
                // For each group ID, the contact is linked now if UserGroupMap has the group;
                // otherwise it is queued in tmpGroupMappings for AddGroup.
                foreach (string groupID in contact.GroupsID.ToList())
                {
                    Group g = null;
                    if (ProgramManager.ContactHandler.UserGroupMap.TryGetValue(groupID, out g))
                    {
                        AddContactToGroupAbstract(contact, g.ID);
                    }
                    else
                    {
                        Console.WriteLine("AddContactAbstract missing group " + groupID);
                        if (!tmpGroupMappings.ContainsKey(groupID))
                        {
                            tmpGroupMappings.Add(groupID, new List<string> { contact.ID });
                        }
                        else
                        {
                            tmpGroupMappings[groupID].Add(contact.ID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("AddContact", ex, true);
            }
        }

        /// <summary>
        /// The test runs inside the delegate, so it checks the popup as it is when the delegate
        /// runs, not when this call was made.
        /// </summary>
        public void RepopulateContactPopupIfNeeded(Contact contact)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                if (IsContactInPopup(contact.ID))
                {
                    UpdateContactCardPopup(contact);
                }
            });
        }
        public void RepopulateContactPopupIfNeeded(PhoneContact contact)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                if (IsPhoneContactInPopup(contact.Id))
                {
                    UpdateContactCardPopup(contact);
                }
            });
        }

        /// <summary>
        /// Picks the number to dial. With no Contact in the popup, it uses the phone contact's
        /// Number, which requires phoneContactInPopup to be set. Otherwise it uses the contact's
        /// Extension, or GetFirstNumber() when the Extension is null or empty.
        /// </summary>
        public void CallExtensionButton()
        {
            string target = null;
            if (ProgramManager.ContactHandler.contactInPopup == null)
            {
                target = ProgramManager.ContactHandler.phoneContactInPopup.Number;
            }
            else
            {
                if (string.IsNullOrEmpty(ProgramManager.ContactHandler.contactInPopup.Extension))
                {
                    target = ProgramManager.ContactHandler.contactInPopup.GetFirstNumber();
                }
                else
                {
                    target = ProgramManager.ContactHandler.contactInPopup.Extension;
                }
            }
            ProgramManager.CallHandler.CallNumber(target);
        }

        /// <summary>
        /// Starts or updates the background search, then shows the result list for non-empty text
        /// and hides it for empty text.
        /// </summary>
        public void SearchTextChangedEvent(string text)
        {
            Console.WriteLine("Searching");
            LocalSearch(text);

            if (text != "")
            {
                ProgramManager.MainHandler.Run(() => HideSearchList(false));
            }
            else
            {
                ProgramManager.MainHandler.Run(() => HideSearchList(true));
            }
        }

        public virtual bool IsContactInPopup(string id)
        {
            return ProgramManager.ContactHandler.contactInPopup != null && ProgramManager.ContactHandler.contactInPopup.ID == id;
        }

        public virtual bool IsPhoneContactInPopup(string id)
        {
            return ProgramManager.ContactHandler.phoneContactInPopup != null && ProgramManager.ContactHandler.phoneContactInPopup.Id == id;
        }

        /// <summary>
        /// Sets the popup fields on the calling thread, so IsContactInPopup sees the new target at
        /// once; only the redraw is queued. It clears phoneContactInPopup so that at most one popup
        /// target is set.
        /// </summary>
        public void UpdateContactCardPopup(Contact contact)
        {
            ProgramManager.ContactHandler.phoneContactInPopup = null;
            ProgramManager.ContactHandler.contactInPopup = contact;
            ProgramManager.MainHandler.Run(() => UpdateThePopup(contact));
        }

        public void UpdateContactCardPopup(PhoneContact pContact)
        {
            ProgramManager.ContactHandler.contactInPopup = null;
            ProgramManager.ContactHandler.phoneContactInPopup = pContact;
            ProgramManager.MainHandler.Run(() => UpdateThePopup(pContact));
        }

        protected abstract void UpdateThePopup(Contact contact);
        protected abstract void SetThePopup(Contact contact);

        /// <summary>
        /// Prepares the popup with SetThePopup directly on the calling thread, then records the
        /// target and queues the redraw. A null contact only logs a warning.
        /// </summary>
        public void SetContactCardPopup(Contact contact)
        {
            if (contact != null)
            {
                SetThePopup(contact);
                UpdateContactCardPopup(contact);
            }
            else
            {
                Console.WriteLine("WARNING: Missing Contact object in SetContactCardPopup function");
            }
        }

        public void SetContactCardPopup(PhoneContact pContact)
        {
            if (pContact != null)
            {
                SetThePopup(pContact);
                UpdateContactCardPopup(pContact);
            }
            else
            {
                Console.WriteLine("WARNING: Missing PhoneContact object in SetContactCardPopup function");
            }
        }

        protected abstract void SetThePopup(PhoneContact pContact);
        protected abstract void UpdateThePopup(PhoneContact pContact);

        /// <summary>
        /// Each call records the query and sets stateChanged. If a search thread is already
        /// running, the call only wakes it. Otherwise it starts one that waits for the query to
        /// settle, clears the results, then shows matches from user contacts, then from the
        /// phonebook, then from phone contacts. It stops at the first stage reached after
        /// stateChanged has become true again.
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

            searchThread = ProgramManager.ThreadHandler.CreateThread(
                new ThreadStart(delegate
                {
                    try
                    {
                        string current = "";
                        while (stateChanged)
                        {
                            //wait for any updated search query
                            int count = 0;
                            // The loop waits up to 500 ms per pass and ends only when a pass
                            // finishes with the query unchanged. For example, the user types "a",
                            // then "ab" 200 ms later: the first wait is woken early, current "a"
                            // differs from "ab", so it waits again with "ab". After 500 ms of no
                            // typing the loop exits and the search uses "ab".
                            while (count == 0 || current != currentSearch)
                            {
                                ++count;
                                current = currentSearch;
                                waitHandle.Reset();
                                waitHandle.WaitOne(500);
                            }
                            // Clearing the flag here marks this query as taken. Any LocalSearch
                            // call after this point sets it again, which cuts off the stages below
                            // and makes the outer loop wait for the newer query.
                            stateChanged = false;
                            //clear current view now
                            ProgramManager.MainHandler.Run(ClearSearchListAbstract);
                            // An empty query ends the thread once the list is cleared. The finally
                            // block then resets searchThread, so the next keystroke starts a new
                            // thread.
                            if (string.IsNullOrEmpty(current))
                            {
                                return;
                            }

                            Dictionary<string, string> results = null;
                            if (!stateChanged)
                            {
                                results = ProgramManager.ContactHandler.LocalSearch(current, ContactHandler.ContactType.User, 20);
                                foreach (KeyValuePair<string, string> kvp in results)
                                {
                                    if (stateChanged)
                                    {
                                        break;
                                    }
                                    // Called on the search thread itself, not through
                                    // MainHandler.Run, unlike the phone-contact results below.
                                    AddSearchResultAbstract(kvp.Key, kvp.Value);
                                }
                            }
                            if (!stateChanged)
                            {
                                results = ProgramManager.ContactHandler.LocalSearch(current, ContactHandler.ContactType.Phonebook, 20);
                                foreach (KeyValuePair<string, string> kvp in results)
                                {
                                    if (stateChanged)
                                    {
                                        break;
                                    }
                                    AddSearchResultAbstract(kvp.Key, kvp.Value);
                                }
                            }
                            if (!stateChanged)
                            {
                                List<PhoneContact> phoneContacts = null;
                                phoneContacts = ProgramManager.ContactHandler.LoadPhoneContactsAbstract(current, ProgramManager.PageType.Contacts);
                                if (phoneContacts != null)
                                {
                                    foreach (PhoneContact fContact in phoneContacts)
                                    {
                                        if (stateChanged)
                                        {
                                            break;
                                        }
                                        // Each phone contact is added with isSearch set to true
                                        // through MainHandler.Run, called through
                                        // ProgramManager.PageExtensions rather than this instance.
                                        ProgramManager.MainHandler.Run(delegate
                                        {
                                            ProgramManager.PageExtensions.AddPhoneContactAbstract(fContact, true);
                                        });
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        ProgramManager.ReportException("LocalSearch", e, true);
                    }
                    finally
                    {
                        searchThread = null;
                    }
                })
            );
            searchThread.Start();
        }
        protected abstract void HideSearchList(bool hide);
        protected abstract void AddSearchResultAbstract(string contactID, string typeOfMatch);
        protected abstract void ClearSearchListAbstract();

        public abstract void SortUsersAbstract();
        public abstract void SortPhonebookAbstract();
        public abstract void AddPhoneContactAbstract(PhoneContact pContact, bool isSearch = false);
        public abstract void ReloadPhoneContactsAbstract();
        public abstract void ClearPhoneContactsAbstract();

        protected abstract string CurrentSearchStringAbstract();

        /// <summary>
        /// Only starts the web call; the Favorite flag and group membership change later, in the
        /// matching Completed callback, and only for a reply that starts with "extension".
        /// </summary>
        public void SetContactFavorite(string id, bool favorite)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            if (!favorite)
            {
                ProgramManager.WebService.Beginunfavorite_contact(
                    id,
                    new AsyncCallback(unfavorite_contactCompleted),
                    null
                );
            } else
            {
                ProgramManager.WebService.Beginfavorite_contact(
                    id,
                    new AsyncCallback(favorite_contactCompleted),
                    null
                );
            }
        }
        public abstract void AddContactToGroupAbstract(string contact, string group);
        public abstract void RemoveContactFromGroupAbstract(string contact, string group);
        public abstract void AddContactToGroupAbstract(Contact contact, string group);
        public abstract void RemoveContactFromGroupAbstract(Contact contact, string group);
        public abstract void AdjustPhoneBookUIForRights();
    }
}
