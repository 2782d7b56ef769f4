/*
 * Keeps the user's priority lists in memory and mirrors changes to them on a web service.
 * PriorityListHandler loads all lists from JSON, creates and deletes lists, and raises the events
 * the UI listens to. It also parses phone numbers with libphonenumber for a default region. Each
 * PriorityList makes its own asynchronous Begin/End calls and changes its local fields only after
 * a reply that parses and has no "error" key; it then reports through internal handler methods
 * that raise those events. The operations call HideLoadingBar() before a request and
 * HideLoadingBar(true) in finally, which runs when the Begin call returns and can come before the
 * callback runs.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using Newtonsoft.Json;
using PhoneNumbers;

namespace GarneMex.Priority
{
    /// <summary>
    /// One number in a list: Prefix holds the country code in the "+46" form the code below stores,
    /// and Number holds the national digits.
    /// </summary>
    public class PriorityNumber
    {
        public string Name { get; set; }
        public string Prefix { get; set; }
        public string Number { get; set; }

        public PriorityNumber(string name, string prefix, string number)
        {
            Name = name;
            Prefix = prefix;
            Number = number;
        }
    }

    public class PriorityExtension
    {
        public string Name { get; set; }
        public string Extension { get; set; }

        public PriorityExtension(string name, string extension)
        {
            Name = name;
            Extension = extension;
        }
    }

    /// <summary>
    /// Sent with PriorityListDetailsChanged to tell which operation changed which list.
    /// </summary>
    public class PriorityDetailsEventArgs : EventArgs
    {
        public PriorityOperationType EventType;
        public PriorityList ChangedList;

        public PriorityDetailsEventArgs(PriorityOperationType eventType, PriorityList changedList)
        {
            EventType = eventType;
            ChangedList = changedList;
        }
    }

    /// <summary>
    /// Raised when a number fails the possibility check; it keeps the rejected input so the UI can
    /// offer to add it anyway.
    /// </summary>
    public class BadNumberEventArgs : EventArgs
    {
        public readonly string Name;
        public readonly string Number;
        public readonly PriorityList List;

        public BadNumberEventArgs(PriorityList list, string name, string number)
        {
            Name = name;
            Number = number;
            List = list;
        }

        /// <summary>
        /// Retries the same name and number with force set; this skips the IsPossibleNumber check,
        /// but the number must still parse.
        /// </summary>
        public void ForceAddNumber()
        {
            List.AddPriorityNumber(Name, Number, true);
        }
    }

    public class PriorityListHandler
    {
        /// <summary>
        /// Replaced as a whole by SetListsFromJson; otherwise changed only by the create and delete
        /// callbacks.
        /// </summary>
        public List<PriorityList> PriorityLists = new List<PriorityList>();
        private PhoneNumberUtil phoneNumberUtil;
        public String CountryCode;

        /// <summary>
        /// Carries "List added" after a create, or the new name after a rename.
        /// </summary>
        public event EventHandler<String> PriorityListsChanged;
        /// <summary>
        /// Raised with "List removed" after the server confirms a delete.
        /// </summary>
        public event EventHandler<String> PriorityListDeleted;
        public event EventHandler<PriorityDetailsEventArgs> PriorityListDetailsChanged;
        /// <summary>
        /// Raised both for replies that contain "error" and for caught exceptions; the sender is
        /// the handler for handler-level operations and the PriorityList for per-list ones.
        /// </summary>
        public event EventHandler<PriorityOperationType> OperationError;
        /// <summary>
        /// Raised with the PriorityList, not the handler, as sender.
        /// </summary>
        public event EventHandler<BadNumberEventArgs> InvalidNumberInput;

        public PhoneNumberUtil PhoneParser
        {
            // Created on first use and reused after that.
            get { return phoneNumberUtil ?? (phoneNumberUtil = PhoneNumberUtil.GetInstance()); }
        }

        public PriorityListHandler(String twoLetterCountryCode)
        {
            // A null or empty code falls back to "SE", the region used to read numbers written
            // without a country code.
            if (String.IsNullOrEmpty(twoLetterCountryCode)) twoLetterCountryCode = "SE";
            CountryCode = twoLetterCountryCode;
        }

        /// <summary>
        /// Fetches every list for ProgramManager.Extension. The lists are replaced only when the
        /// reply has a "result" key, but onSuccess depends only on "error" being absent. So a reply
        /// with neither key calls onSuccess and leaves the old lists in place. onSuccess and
        /// onFailure are called from the completion callback.
        /// </summary>
        public void GetListsFromWebservice(Action onSuccess, Action onFailure)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            try
            {
                ProgramManager.WebService.Beginwhitelists_get(ProgramManager.Extension, asyncResult =>
                {
                    try
                    {
                    String data = ProgramManager.WebService.Endwhitelists_get(asyncResult);
                    JsonValue priorityListsJson = JsonValue.Parse(data);
                    if (priorityListsJson != null && priorityListsJson.ContainsKey("result"))
                    {
                        SetListsFromJson(priorityListsJson);
                    }

                    if (priorityListsJson != null && !priorityListsJson.ContainsKey("error"))
                    {
                        onSuccess();
                    }
                    else
                    {
                        onFailure();
                    }
                    }
                    catch (Exception callbackException)
                    {
                        ProgramManager.ReportException("GetListsFromWebservice", callbackException);
                        // A malformed reply or a failed End call lands here, so the caller still
                        // gets onFailure.
                        onFailure();
                    }
                }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.ReportException("GetListsFromWebservice", exception);
                onFailure();
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        private void SetListsFromJson(JsonValue priorityListsJson)
        {
            // Accepts either the whole reply or its "result" array directly.
            if (priorityListsJson.ContainsKey("result"))
            {
                priorityListsJson = priorityListsJson["result"];
            }

            // Lists are built into a new collection and assigned only at the end, so an exception
            // on a malformed entry leaves the previous PriorityLists untouched.
            List<PriorityList> parsedLists = new List<PriorityList>();

            for (int i = 0; i < priorityListsJson.Count; ++i)
            {
                JsonValue list = priorityListsJson[i];
                List<PriorityNumber> parsedNumbers = new List<PriorityNumber>();
                List<PriorityExtension> parsedUsers = new List<PriorityExtension>();
                int id = (int)list["id"];
                String name = (String)list["name"];
                // The server sends flags as numbers; only 1 counts as true, so 0 and any other
                // value give false.
                bool active = ((int)list["active"]) == 1;
                bool autoPbxPrio = ((int)list["auto_pbx_priority"]) == 1;

                // A list without a "numbers" or "users" key gets an empty collection for it.
                if (list.ContainsKey("numbers"))
                {
                    JsonArray numbersJsonList = (JsonArray)list["numbers"];

                    foreach (JsonValue number in numbersJsonList)
                    {
                        String prefix = (String)number["prefix"];
                        // Normalises the prefix to the + form used elsewhere: "46" becomes "+46",
                        // while "+46" and a null or empty prefix stay as they are.
                        if (!string.IsNullOrEmpty(prefix) && !prefix.Contains("+"))
                        {
                            prefix = "+" + prefix;
                        }
                        parsedNumbers.Add(new PriorityNumber(
                            (String)number["name"],
                            prefix,
                            (String)number["number"]));
                    }
                }

                if (list.ContainsKey("users"))
                {
                    JsonArray extensionsJsonList = (JsonArray)list["users"];

                    foreach (JsonValue users in extensionsJsonList)
                    {
                        parsedUsers.Add(new PriorityExtension(
                            (String)users["name"],
                            (String)users["extension"]));
                    }
                }

                PriorityList pList = new PriorityList(this, id, name, active, autoPbxPrio, parsedUsers, parsedNumbers);
                parsedLists.Add(pList);
            }

            PriorityLists = parsedLists;
        }

        /// <summary>
        /// An empty name raises OperationError and sends nothing. On success, the server's list_id
        /// becomes the Id of a new local list that is inactive, has auto PBX priority off and has
        /// no entries.
        /// </summary>
        public void AddPriorityList(String name)
        {
            if (String.IsNullOrEmpty(name))
            {
                OperationError?.Invoke(this, PriorityOperationType.ListAdd);
                return;
            }

            ProgramManager.MainHandler.HideLoadingBar();

            try
            {
                ProgramManager.WebService.Beginwhitelist_create(ProgramManager.Extension, name, asyncResult =>
                {
                    try
                    {
                    string data = ProgramManager.WebService.Endwhitelist_create(asyncResult);
                    JsonValue json = JsonValue.Parse(data);
                    if (json != null && !json.ContainsKey("error") && json.ContainsKey("list_id"))
                    {
                        // A list_id that is not a decimal string makes int.Parse throw, and the
                        // catch below reports that as a ListAdd error.
                        int id = int.Parse((String)json["list_id"]);
                        PriorityList list = new PriorityList(this, id, name);
                        PriorityLists.Add(list);
                        PriorityListsChanged?.Invoke(this, "List added");
                    }
                    else
                    {
                        OperationError?.Invoke(this, PriorityOperationType.ListAdd);
                    }
                    }
                    catch (Exception callbackException)
                    {
                        ProgramManager.ReportException("AddPriorityList", callbackException);
                        OperationError?.Invoke(this, PriorityOperationType.ListAdd);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.ReportException("AddPriorityList", exception);
                OperationError?.Invoke(this, PriorityOperationType.ListAdd);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// The local list is removed only after the server confirms the delete. Remove matches with
        /// Equals, which PriorityList does not override, so it removes the exact instance passed
        /// in.
        /// </summary>
        public void RemovePriorityList(PriorityList list)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            try
            {
                ProgramManager.WebService.Beginwhitelist_delete(ProgramManager.Extension, list.Id.ToString(), asyncResult =>
                {
                    try
                    {
                    string result = ProgramManager.WebService.Endwhitelist_delete(asyncResult);
                    JsonValue json = JsonValue.Parse(result);
                    if (json != null && !json.ContainsKey("error"))
                    {
                        PriorityLists.Remove(list);
                        PriorityListDeleted?.Invoke(this, "List removed");
                    }
                    else
                    {
                        OperationError?.Invoke(this, PriorityOperationType.ListRemove);
                    }
                    }
                    catch (Exception callbackException)
                    {
                        ProgramManager.ReportException("RemovePriorityList", callbackException);
                        OperationError?.Invoke(this, PriorityOperationType.ListRemove);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.ReportException("AddPriorityList", exception);
                OperationError?.Invoke(this, PriorityOperationType.ListRemove);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// Raises both events: the first carries the new name as text, the second carries the
        /// renamed list.
        /// </summary>
        internal void OnListRename(PriorityList renamedList)
        {
            PriorityListsChanged?.Invoke(this, renamedList.Name);
            PriorityListDetailsChanged?.Invoke(this, new PriorityDetailsEventArgs(PriorityOperationType.ListRename, renamedList));
        }

        internal void OnListAutoPbxToggle(PriorityList toggledList)
        {
            PriorityListDetailsChanged?.Invoke(this, new PriorityDetailsEventArgs(PriorityOperationType.AutoPbxPrioToggle, toggledList));
        }

        internal void OnEntriesChanged(PriorityOperationType eventType, PriorityList priorityList)
        {
            PriorityListDetailsChanged?.Invoke(this, new PriorityDetailsEventArgs(eventType, priorityList));
        }

        /// <summary>
        /// Every other list is deactivated locally, even when the toggle has just turned the given
        /// list off, so afterwards only the toggled list can be active. Example: if A is active and
        /// B is switched on, A.Active becomes false, and no request is sent for A.
        /// </summary>
        internal void OnListActiveToggle(PriorityList toggledList)
        {
            foreach (PriorityList otherList in PriorityLists)
            {
                if (!otherList.Equals(toggledList)) otherList.Deactivate();
            }
            PriorityListDetailsChanged?.Invoke(this, new PriorityDetailsEventArgs(PriorityOperationType.ActiveStatusToggle, toggledList));
        }

        internal void OnInvalidNumberInput(PriorityList list, string name, string number)
        {
            // The list is the sender here, and the event args keep the raw input for
            // ForceAddNumber.
            InvalidNumberInput?.Invoke(list, new BadNumberEventArgs(list, name, number));
        }

        internal void OnOperationError(object sender, PriorityOperationType operation)
        {
            // Passes the original sender through, so listeners see the PriorityList whose
            // operation failed.
            OperationError?.Invoke(sender, operation);
        }
    }

    /// <summary>
    /// One priority list. Id, Name and both flags have private setters and change only inside this
    /// class; the methods below change them after the server accepts a change.
    /// </summary>
    public class PriorityList
    {
        public int Id { get; private set; }
        public String Name { get; private set; }
        public bool Active { get; private set; }
        public bool AutomaticPBXPriority { get; private set; }
        /// <summary>
        /// Receives every change and error notification from this list.
        /// </summary>
        public PriorityListHandler handler;
        /// <summary>
        /// The constructor stores the collections it is given without copying them, and the
        /// callbacks below change them in place.
        /// </summary>
        public List<PriorityExtension> PriorityExtensions;
        public List<PriorityNumber> PriorityNumbers;

        /// <summary>
        /// Used for newly created lists: inactive, auto PBX priority off and no entries.
        /// </summary>
        public PriorityList(PriorityListHandler handler, int id, String name) : this(handler, id, name, false, false,
            new List<PriorityExtension>(), new List<PriorityNumber>())
        {
        }

        public PriorityList(PriorityListHandler priorityHandler, int id, String name, bool active, bool autoPbxPrio, List<PriorityExtension> users,
            List<PriorityNumber> numbers)
        {
            this.handler = priorityHandler;
            Id = id;
            Name = name;
            Active = active;
            AutomaticPBXPriority = autoPbxPrio;
            PriorityExtensions = users;
            PriorityNumbers = numbers;
        }

        /// <summary>
        /// The name changes only after the reply; OnListRename then raises both
        /// PriorityListsChanged and PriorityListDetailsChanged.
        /// </summary>
        public void RenamePriorityList(String newName)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            try
            {
                ProgramManager.WebService.Beginwhitelist_rename(Id.ToString(), newName, asyncResult =>
                {
                    try
                    {
                    string result = ProgramManager.WebService.Endwhitelist_rename(asyncResult);
                    JsonValue json = JsonValue.Parse(result);
                    if (json != null && !json.ContainsKey("error"))
                    {
                        this.Name = newName;
                        handler.OnListRename(this);
                    }
                    else
                    {
                        handler.OnOperationError(this, PriorityOperationType.ListRename);
                    }
                    }
                    catch (Exception callbackException)
                    {
                        ProgramManager.ReportException("RenamePriorityList", callbackException);
                        handler.OnOperationError(this, PriorityOperationType.ListRename);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.MainHandler.ReportException("RenamePriorityList", exception);
                handler.OnOperationError(this, PriorityOperationType.ListRename);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
            
        }

        public void ToggleListActiveStatus()
        {
            // The requested state comes from Active at call time: an active list sends 0 and an
            // inactive one sends 1. On success Active is inverted rather than set from the value
            // that was sent.
            int newToggleStatus = Active ? 0 : 1;
            ProgramManager.MainHandler.HideLoadingBar();

            try
            {
                ProgramManager.WebService.Beginwhitelist_set_activation(Id.ToString(),
                    newToggleStatus, asyncResult =>
                    {
                        try
                        {
                        string result = ProgramManager.WebService.Endwhitelist_set_activation(asyncResult);
                        JsonValue json = JsonValue.Parse(result);
                        if (json != null && !json.ContainsKey("error"))
                        {
                            this.Active = !this.Active;
                            handler.OnListActiveToggle(this);
                        }
                        else
                        {
                            handler.OnOperationError(this, PriorityOperationType.ActiveStatusToggle);
                        }
                        }
                        catch (Exception callbackException)
                        {
                            ProgramManager.ReportException("ToggleListActiveStatus", callbackException);
                            handler.OnOperationError(this, PriorityOperationType.ActiveStatusToggle);
                        }
                    }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.MainHandler.ReportException("ToggleListActiveStatus", exception);
                handler.OnOperationError(this, PriorityOperationType.ActiveStatusToggle);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// Changes only the local flag; no request is sent.
        /// </summary>
        public void Deactivate()
        {
            Active = false;
        }

        public void ToggleAutoPbxPriority()
        {
            // Same pattern as ToggleListActiveStatus, applied to the auto PBX priority flag, and
            // no other list is touched.
            int newToggleStatus = AutomaticPBXPriority ? 0 : 1;
            ProgramManager.MainHandler.HideLoadingBar();

            try
            {
                ProgramManager.WebService.Beginwhitelist_set_autopbxpriority(Id.ToString(),
                    newToggleStatus, asyncResult =>
                    {
                        try
                        {
                        string result = ProgramManager.WebService.Endwhitelist_set_autopbxpriority(asyncResult);
                        JsonValue json = JsonValue.Parse(result);
                        if (json != null && !json.ContainsKey("error"))
                        {
                            this.AutomaticPBXPriority = !this.AutomaticPBXPriority;
                            handler.OnListAutoPbxToggle(this);
                        }
                        else
                        {
                            handler.OnOperationError(this, PriorityOperationType.AutoPbxPrioToggle);
                        }
                        }
                        catch (Exception callbackException)
                        {
                            ProgramManager.ReportException("ToggleAutoPbxPriority", callbackException);
                            handler.OnOperationError(this, PriorityOperationType.AutoPbxPrioToggle);
                        }
                    }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.MainHandler.ReportException("ToggleAutoPbxPriority", exception);
                handler.OnOperationError(this, PriorityOperationType.AutoPbxPrioToggle);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// Parses the input with the handler's region. If the number is not possible and force is
        /// false, OnInvalidNumberInput is raised and nothing is sent. A parse failure is only
        /// logged and reported, with no OperationError.
        /// </summary>
        public void AddPriorityNumber(String name, String number, bool force)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            try
            {
                PhoneNumber num = handler.PhoneParser.Parse(number, handler.CountryCode);
                bool valid1 = handler.PhoneParser.IsPossibleNumber(num);
                if (valid1 || force)
                {
                    // Example: "+46 8 123 456 78" gives prefix "46" and number "812345678". The
                    // prefix is sent without +, but the local entry stores "+46". NationalNumber
                    // is written as a plain integer, so it never starts with zero.
                    string prefix = num.CountryCode.ToString();
                    string parsedNumber = num.NationalNumber.ToString();

                    ProgramManager.WebService.Beginwhitelist_add_number(Id.ToString(), name, prefix, parsedNumber,
                        asyncResult =>
                        {
                            try
                            {
                            string data = ProgramManager.WebService.Endwhitelist_add_number(asyncResult);
                            JsonValue result = JsonValue.Parse(data);
                            if (result != null && !result.ContainsKey("error"))
                            {
                                PriorityNumbers.Add(new PriorityNumber(name, "+" + prefix, parsedNumber));
                                handler.OnEntriesChanged(PriorityOperationType.NumberAdd, this);
                            }
                            else
                            {
                                handler.OnOperationError(this, PriorityOperationType.NumberAdd);
                            }
                            }
                            catch (Exception callbackException)
                            {
                                // A failure inside the callback is reported, but no OperationError
                                // is raised.
                                ProgramManager.ReportException("AddPriorityNumber", callbackException);
                            }
                        }, null);
                }
                else
                {
                    handler.OnInvalidNumberInput(this, name, number);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception while parsing number: " + exception);
                ProgramManager.MainHandler.ReportException("AddPriorityNumber", exception);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// prefix and number must match the stored strings exactly, including the + on the prefix,
        /// for the local entry to go away; RemoveAll drops every matching entry.
        /// </summary>
        public void RemovePriorityNumber(String prefix, String number)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            try
            {
                ProgramManager.WebService.Beginwhitelist_remove_number(Id.ToString(), prefix, number,
                    asyncResult =>
                    {
                        try
                        {
                        String data = ProgramManager.WebService.Endwhitelist_remove_number(asyncResult);
                        JsonValue result = JsonValue.Parse(data);
                        if (result != null && !result.ContainsKey("error"))
                        {
                            PriorityNumbers.RemoveAll(c => c.Number == number && c.Prefix == prefix);
                            handler.OnEntriesChanged(PriorityOperationType.NumberRemove, this);
                        }
                        else
                        {
                            handler.OnOperationError(this, PriorityOperationType.NumberRemove);
                        }
                        }
                        catch (Exception callbackException)
                        {
                            ProgramManager.ReportException("RemovePriorityNumber", callbackException);
                            handler.OnOperationError(this, PriorityOperationType.NumberRemove);
                        }
                    }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.MainHandler.ReportException("RemovePriorityNumber", exception);
                handler.OnOperationError(this, PriorityOperationType.NumberRemove);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// Takes one of three paths. If the full number changes, the old number is removed and,
        /// once that succeeds, the new one is added. If only the name changes, one rename request
        /// is sent. If neither changes, nothing is sent and no event fires. No possibility check is
        /// made here.
        /// </summary>
        public void UpdatePriorityNumber(String name, String oldPrefix, String oldNumber, String newName, String newNumber)
        {
            String listId = Id.ToString();
            ProgramManager.MainHandler.HideLoadingBar();
            try
            {
                PhoneNumber parsedNum = handler.PhoneParser.Parse(newNumber, handler.CountryCode);
                // Here the + is part of the prefix that is sent to the server and compared below.
                String newPrefix = "+" + parsedNum.CountryCode;
                String parsedNumber = parsedNum.NationalNumber.ToString();

                // Example: old "+46" and "812345678" with new input "+46 8 123 456 78" both make
                // "+46812345678", so the number is unchanged and only the name path can run.
                if ((oldPrefix + oldNumber) != (newPrefix + parsedNumber))
                {
                    ProgramManager.WebService.Beginwhitelist_remove_number(listId, oldPrefix, oldNumber, asyncResult =>
                        {
                            try
                            {
                            string args = ProgramManager.WebService.Endwhitelist_remove_number(asyncResult);
                            JsonValue result = JsonValue.Parse(args);
                            if (result != null && !result.ContainsKey("error"))
                            {
                                // The add is started only from the successful remove callback, so
                                // the two requests always run in this order.
                                ProgramManager.WebService.Beginwhitelist_add_number(listId, newName, newPrefix, parsedNumber, asyncResult2 =>
                                    {
                                        try
                                        {
                                        args = ProgramManager.WebService.Endwhitelist_add_number(asyncResult2);
                                        result = JsonValue.Parse(args);
                                        if (result != null && !result.ContainsKey("error"))
                                        {
                                            // Find returns null when no local entry matches;
                                            // setting Name then throws, and the catch reports a
                                            // NumberUpdate error.
                                            PriorityNumber pn = PriorityNumbers.Find(
                                                    entry => entry.Number == oldNumber && entry.Prefix == oldPrefix);
                                            pn.Name = newName;
                                            pn.Prefix = newPrefix;
                                            pn.Number = parsedNumber;
                                            handler.OnEntriesChanged(PriorityOperationType.NumberUpdate, this);
                                        }
                                        else
                                        {
                                            handler.OnOperationError(this, PriorityOperationType.NumberUpdate);
                                        }

                                        }
                                        catch (Exception callbackException)
                                        {
                                            ProgramManager.ReportException("UpdatePriorityNumber", callbackException);
                                            handler.OnOperationError(this, PriorityOperationType.NumberUpdate);
                                        }
                                    }, null);
                            }
                            else
                            {
                                handler.OnOperationError(this, PriorityOperationType.NumberUpdate);
                            }
                            }
                            catch (Exception callbackException)
                            {
                                ProgramManager.ReportException("UpdatePriorityNumber", callbackException);
                                handler.OnOperationError(this, PriorityOperationType.NumberUpdate);
                            }
                        },
                        null);
                }
                else if (name != newName)
                {
                    ProgramManager.WebService.Beginwhitelist_rename_number(listId, oldPrefix, oldNumber,
                        newName,
                        asyncResult =>
                        {
                            try
                            {
                            String args = ProgramManager.WebService.Endwhitelist_rename_number(asyncResult);
                            JsonValue result = JsonValue.Parse(args);
                            if (result != null && !result.ContainsKey("error"))
                            {
                                // The same null case applies here: with no matching entry, the
                                // exception is reported as a NumberUpdate error.
                                PriorityNumbers.Find(
                                    entry => entry.Number == oldNumber && entry.Prefix == oldPrefix).Name = newName;
                                handler.OnEntriesChanged(PriorityOperationType.NumberUpdate, this);
                            }
                            else
                            {
                                handler.OnOperationError(this, PriorityOperationType.NumberUpdate);
                            }
                            }
                            catch (Exception callbackException)
                            {
                                ProgramManager.ReportException("UpdatePriorityNumber", callbackException);
                                handler.OnOperationError(this, PriorityOperationType.NumberUpdate);
                            }
                        }, null);
                }
            }
            catch (Exception exception)
            {
                ProgramManager.ReportException("UpdatePriorityNumber", exception);
                handler.OnOperationError(this, PriorityOperationType.NumberUpdate);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// Sends only the extensions, as a JSON string array such as ["101","102"]; the names stay
        /// local and come from the objects passed in.
        /// </summary>
        public void AddPriorityExtensions(PriorityExtension[] users)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            try
            {
                string[] extensions = users.Select(u => u.Extension).ToArray();
                string parseToJson = JsonConvert.SerializeObject(extensions);
                ProgramManager.WebService.Beginwhitelist_add_extensions(Id.ToString(), parseToJson, asyncResult =>
                {
                    try
                    {
                    string data = ProgramManager.WebService.Endwhitelist_add_extensions(asyncResult);
                    JsonValue result = JsonValue.Parse(data);
                    if (result != null && result.ContainsKey("result"))
                    {
                        // The reply gives the number of extensions the server added. Example: if 3
                        // are sent and 2 added, the list is reloaded from the server; if 3 are
                        // added, all three are appended locally.
                        int addedUsers = (int)result["result"];
                        if (addedUsers < users.Length)
                        {
                            // to update users because the webservice can't handle the request as expected
                            ReloadPriorityExtensions();
                        }
                        else
                        {
                            // If all users are added it's assumed nothing went wrong
                            foreach (PriorityExtension user in users)
                            {
                                PriorityExtensions.Add(user);
                            }
                            handler.OnEntriesChanged(PriorityOperationType.UserAdd, this);
                        }
                    }
                    else
                    {
                        handler.OnOperationError(this, PriorityOperationType.UserAdd);
                    }
                    }
                    catch (Exception callbackException)
                    {
                        ProgramManager.ReportException("AddPriorityExtensions", callbackException);
                        handler.OnOperationError(this, PriorityOperationType.UserAdd);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.MainHandler.ReportException("AddPriorityExtensions", exception);
                handler.OnOperationError(this, PriorityOperationType.UserAdd);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// Only the first local entry with this extension is removed. If none matches, FindIndex
        /// returns -1, RemoveAt throws, and the catch reports a UserRemove error.
        /// </summary>
        public void RemovePriorityExtension(String extension)
        {
            ProgramManager.MainHandler.HideLoadingBar();
            try
            {
                ProgramManager.WebService.Beginwhitelist_remove_extension(Id.ToString(), extension, asyncResult =>
                 {
                     try
                     {
                     string data = ProgramManager.WebService.Endwhitelist_remove_extension(asyncResult);
                     JsonValue result = JsonValue.Parse(data);
                     if (result != null && !result.ContainsKey("error"))
                     {
                         int priorityIndex = PriorityExtensions.FindIndex(pu => pu.Extension == extension);
                         PriorityExtensions.RemoveAt(priorityIndex);
                         handler.OnEntriesChanged(PriorityOperationType.UserRemove, this);
                     }
                     else
                     {
                         handler.OnOperationError(this, PriorityOperationType.UserRemove);
                     }
                     }
                     catch (Exception callbackException)
                     {
                         ProgramManager.ReportException("RemovePriorityExtension", callbackException);
                         handler.OnOperationError(this, PriorityOperationType.UserRemove);
                     }
                 }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.MainHandler.ReportException("RemovePriorityExtension", exception);
                handler.OnOperationError(this, PriorityOperationType.UserRemove);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }

        /// <summary>
        /// Replaces PriorityExtensions with the server's current list and raises a UserAdd detail
        /// event. A reply without "result", or a failure, changes nothing visible to listeners and
        /// raises no OperationError.
        /// </summary>
        private void ReloadPriorityExtensions()
        {
            ProgramManager.MainHandler.HideLoadingBar();
            try
            {
                ProgramManager.WebService.Beginwhitelist_get_extensions(Id.ToString(), asyncResult =>
                {
                    try
                    {
                    string data = ProgramManager.WebService.Endwhitelist_get_extensions(asyncResult);
                    JsonValue json = JsonValue.Parse(data);
                    if (json != null && json.ContainsKey("result"))
                    {
                        // Cleared only once a reply with a "result" key has arrived.
                        PriorityExtensions.Clear();

                        JsonArray extensionsJsonList = (JsonArray)json["result"];

                        foreach (JsonValue users in extensionsJsonList)
                        {
                            PriorityExtensions.Add(new PriorityExtension(
                                (String)users["name"],
                                (String)users["extension"]));
                        }

                        handler.OnEntriesChanged(PriorityOperationType.UserAdd, this);
                    }
                    }
                    catch (Exception callbackException)
                    {
                        ProgramManager.ReportException("ReloadPriorityExtensions", callbackException);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                ProgramManager.ReportException("ReloadPriorityExtensions", exception);
            }
            finally
            {
                ProgramManager.MainHandler.HideLoadingBar(true);
            }
        }
    }
}
