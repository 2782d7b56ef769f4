/*
 * Keeps the app's in-memory user (extension) contacts, phonebook contacts, groups, device entries
 * and outgoing numbers in step with a web service and a local SQLite database. Downloads arrive as
 * JSON. The Download and Update methods parse them and pass them to AlterContacts, ReloadGroups or
 * UpdateMyAdvancedSettings. Those methods merge rows into the lists and maps, tell the pages
 * through ProgramManager, queue contact subscriptions and write the rows back as batched INSERT OR
 * REPLACE statements. The LoadSaved methods rebuild the same state from the database and the
 * settings XML. Init must run first, because contact loading reuses the MyContact object it
 * creates.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Net;
using System.Threading;
using Mono.Data.Sqlite;
using System.Text.RegularExpressions;

namespace GarneMex.Contacts
{
	/// <summary>
	/// Subclasses supply the platform phone-book lookups through the abstract members; everything
	/// else is shared. The collections are public fields, so pages read them directly, while the
	/// methods here change them under WritingToContacts, WritingToGroups or a lock on the map
	/// itself.
	/// </summary>
	public abstract class ContactHandler
	{
		public readonly object WritingAdvancedSettings = new object ();
		/// <summary>
		/// Guards UserContacts, PhonebookContacts and both maps. Reset, AlterContacts,
		/// CleanUpRemovedContacts and LoadSavedContactsFromDB hold it for their whole run. Threads
		/// they start, such as the cleanup or re-download thread, block on it until the starting
		/// method has released it in its finally block.
		/// </summary>
		public readonly object WritingToContacts = new object ();
		/// <summary>
		/// Held by ReloadGroups and LoadSavedGroupsFromDB while they change UserGroups and
		/// UserGroupMap.
		/// </summary>
		public readonly object WritingToGroups = new object ();
		/// <summary>
		/// When true, the next AlterContacts pass for users calls SubscribeAll and re-subscribes
		/// every user contact, not only the new ones, then sets this back to false.
		/// </summary>
		public bool UsersNeedsSubscribing = false;
		/// <summary>
		/// Same one-shot re-subscribe flag as UsersNeedsSubscribing, checked by AlterContacts for
		/// phonebook passes.
		/// </summary>
		public bool PhoneBookNeedsSubscribing = false;
		/// <summary>
		/// After ReloadGroups this list is sorted by priority. AddGroup and RemoveGroup change it
		/// together with UserGroupMap, so both hold the same groups.
		/// </summary>
		public List<Group> UserGroups = new List<Group>();
		/// <summary>
		/// Keyed by Group.ID; lets ReloadGroups find an existing group and update it in place.
		/// </summary>
		public Dictionary<string, Group> UserGroupMap = new Dictionary<string, Group>();
		/// <summary>
		/// Number of visible groups, recomputed only at the end of ReloadGroups.
		/// </summary>
		public int VisibleGroupCount = 0;
		/// <summary>
		/// Display-ordered user contacts; UserContactsMap holds the same objects keyed by ID of the
		/// form "extension_&lt;ext&gt;".
		/// </summary>
		public List<Contact> UserContacts = new List<Contact> ();
		/// <summary>
		/// Phonebook contacts; PhonebookContactsMap holds the same objects keyed by ID of the form
		/// "phonebook_&lt;id&gt;".
		/// </summary>
		public List<Contact> PhonebookContacts = new List<Contact> ();
		public List<PhoneContact> LocalPhoneContacts = new List<PhoneContact> ();

		public Dictionary<string, Contact> UserContactsMap = new Dictionary<string, Contact> ();
		public Dictionary<string, Contact> PhonebookContactsMap = new Dictionary<string, Contact> ();
		/// <summary>
		/// Keyed by device id; locked on itself while UpdateMyAdvancedSettings merges server data
		/// into it and while LoadSavedMyAdvancedSettings fills it from the me_devices table.
		/// </summary>
		public Dictionary<string, MEDevice> MEDevicesMap = new Dictionary<string, MEDevice> ();
		/// <summary>
		/// Outgoing number id to number, mirrored in the outgoing_numbers table. Locked on itself
		/// in the same way as MEDevicesMap.
		/// </summary>
		public Dictionary<string, string> OutgoingNumberMap = new Dictionary<string, string> ();
		public Dictionary<string, PhoneContact> LocalPhoneContactsMap = new Dictionary<string, PhoneContact> ();
		public Contact contactInPopup;
		public PhoneContact phoneContactInPopup;
		/// <summary>
		/// Created by Init with ID "extension_" plus the own extension. When the own extension
		/// arrives from the server or the database, this same object goes into UserContacts, so
		/// updates from either path reach one instance.
		/// </summary>
		public Contact MyContact;
		/// <summary>
		/// Starts false so the first contact pass that contains the own contact only arms it. A
		/// later pass that sees the settings profile change to "0" then flashes a notice.
		/// DownloadContactsAndSubscribe also sets it true after each download.
		/// </summary>
		public bool ShowProfileChangeInfo = false;
		/// <summary>
		/// One multicast delegate per event type, built with Delegate.Combine by AddEventDelegate
		/// and reduced with Delegate.Remove by RemoveEventDelegate.
		/// </summary>
		private Dictionary<EventTypes,ContactHandlerEventHandler> eventDelegates = new Dictionary<EventTypes, ContactHandlerEventHandler> ();
		/// <summary>
		/// Collects contact_update subscriptions for user contacts added by AlterContacts or
		/// LoadSavedContactsFromDB. Only AlterContacts sends the queue and clears it, at the end of
		/// a user pass.
		/// </summary>
		private SubscriptionFactory UserSubscriptions = new SubscriptionFactory ();
		/// <summary>
		/// Phonebook counterpart of UserSubscriptions; sent and cleared at the end of each
		/// phonebook pass of AlterContacts.
		/// </summary>
		private SubscriptionFactory PhoneBookSubscriptions = new SubscriptionFactory ();

		public enum ContactSortTypes {
			Name,
			Status,
			Extension,
		}

		/// <summary>
		/// All stands for both users and phonebook in Reset, LoadSavedContactsFromDB, SubscribeAll
		/// and LocalSearch. DownloadContactsAndSubscribe refuses All and returns false.
		/// </summary>
		public enum ContactType {
			User,
			Phonebook,
			All
		}

		/// <summary>
		/// Keys of eventDelegates, one multicast handler chain per value.
		/// </summary>
		public enum EventTypes {
			favorite_update,
			advanced_settings_updated,
			contacts_cleared,
			all_contacts_loaded_and_ready,
			my_contact_new_info
		}

		protected ContactHandler ()
		{
		}

		/// <summary>
		/// Lets the child class do some stuff on initialize
		/// </summary>
		public abstract void InitAbstract ();

		/// <summary>
		/// Gets the phone contact name by number
		/// </summary>
		/// <returns>The phone contact name by number.</returns>
		/// <param name="number">Number.</param>
		/// <param name="CountryCode">Country code.</param>
		public abstract string GetPhoneContactNameByNumber (string number, string CountryCode = "SE");

		/// <summary>
		/// Searches through the local phone book and returns the phone book contacts matching with the search string
		/// </summary>
		/// <returns>The phone contacts abstract.</returns>
		/// <param name="search">Search.</param>
		/// <param name="toPage">To page.</param>
		public abstract List<PhoneContact> LoadPhoneContactsAbstract (string search, ProgramManager.PageType toPage);

		/// <summary>
		/// Gets the phone contact numbers abstract.
		/// </summary>
		/// <returns>The phone contact numbers abstract.</returns>
		/// <param name="phoneContactID">Phone contact I.</param>
		public abstract string[] GetPhoneContactNumbersAbstract (string phoneContactID);

		/// <summary>
		/// Gets the phone contact by number.
		/// </summary>
		/// <returns>The phone contact by number.</returns>
		/// <param name="number">Number.</param>
		/// <param name="CountryCode">Country code.</param>
		public abstract PhoneContact GetPhoneContactByNumber (string number, string CountryCode = "SE");

		/// <summary>
		/// Saves the contact to phone.
		/// </summary>
		/// <param name="number">Number.</param>
		public abstract void SaveNumberToPhoneAbstract (string number);

		/// <summary>
		/// Phones the contact exist by number.
		/// </summary>
		/// <returns><c>true</c>, if contact exist by number was phoned, <c>false</c> otherwise.</returns>
		/// <param name="number">Number.</param>
		public abstract bool PhoneContactExistByNumber (string number);

		/// <summary>
		/// Caches the contact image. abstract
		/// </summary>
		/// <param name="c">C.</param>
		public abstract void CacheContactImage (Contact c);
		/// <summary>
		/// Caches the phone contact image. abstract
		/// </summary>
		/// <param name="c">C.</param>
		public abstract void CacheContactImage (PhoneContact c);


		/// <summary>
		/// Initialize this instance.
		/// </summary>
		public void Init()
		{
			// The "extension_" prefix makes this ID equal to the key AlterContacts and
			// LoadSavedContactsFromDB use for users, so the ID comparison on the own contact in
			// AlterContacts matches it.
			MyContact = new Contact ("extension_" + ProgramManager.Extension);
			// Status mappings are copied only when the settings page already has them; otherwise
			// MyContact keeps whatever the Contact constructor set.
			if (ProgramManager.PageSettings.StatusMappings != null)
				MyContact.StatusMappings = ProgramManager.PageSettings.StatusMappings;
			MyContact.Init = true;
			// Runs after MyContact exists, so subclass initialisation can already use it.
			InitAbstract ();
			// Hands the shared static request collection to ContactRequest.RunThread.
			// GetPhoneContactByNumberRequest later adds its lookups to that same collection.
			ContactRequest.RunThread(PhoneContactByNumberRequests);
		}


		/// <summary>
		/// Completion callback of the asynchronous get_groups call. Endget_groups finishes the
		/// call, a null result leaves the groups untouched, and any exception, including a failed
		/// web call, is reported instead of being thrown out of the callback.
		/// </summary>
		public void get_groupsCompleted(IAsyncResult ar)
		{
			try {
				string result = ProgramManager.WebService.Endget_groups(ar);
				if (result != null) {
					JsonValue newGroup = JsonValue.Parse(result);
					ReloadGroups (newGroup);
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("get_groupsCompleted", ex, true);
			}
		}

		/// <summary>
		/// Add an event delegate
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="apiEvent">API event.</param>
		public void AddEventDelegate(EventTypes type, ContactHandlerEventHandler apiEvent){
			// The key is first stored with null because Delegate.Combine(null, handler) returns
			// the handler itself. That lets the first and later registrations share one line.
			if (!eventDelegates.ContainsKey (type))
				eventDelegates.Add(type, null);
			eventDelegates [type] = (ContactHandlerEventHandler)Delegate.Combine(eventDelegates[type], apiEvent);
		}
		/// <summary>
		/// Remove an event delegate
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="apiEvent">API event.</param>
		public void RemoveEventDelegate(EventTypes type, ContactHandlerEventHandler apiEvent){
			// Needs an earlier AddEventDelegate for the same type, because the dictionary indexer
			// throws KeyNotFoundException for an unknown key. Removing the last handler leaves
			// null stored under the key.
			eventDelegates [type] = (ContactHandlerEventHandler) Delegate.Remove(eventDelegates[type], apiEvent);
		}
		/// <summary>
		/// Loads the local contacts on new thread.
		/// </summary>
		/// <param name="search">Search.</param>
		/// <param name="toPage">To page.</param>
		public void LoadLocalContacts(string search, ProgramManager.PageType toPage){
			// Only one local phone-book load runs at a time. While the previous thread is in
			// ThreadState.Running, the call returns at once and this search is dropped rather than
			// queued.
			if (ProgramManager.ThreadHandler.ReloadLocalContacts != null && ProgramManager.ThreadHandler.ReloadLocalContacts.ThreadState == System.Threading.ThreadState.Running)
				return;
			// The list returned by LoadPhoneContactsAbstract is not used here; the thread is
			// stored in ThreadHandler so the next call can check its state.
			ProgramManager.ThreadHandler.ReloadLocalContacts = ProgramManager.ThreadHandler.CreateThread(delegate {
				LoadPhoneContactsAbstract(search, toPage);
			});
			ProgramManager.ThreadHandler.ReloadLocalContacts.Start ();
		}

		/// <summary>
		/// Updates my contact advanced settings.
		/// </summary>
		/// <param name="parsedAdvancedSettings">Parsed advanced settings.</param>
		public void UpdateMyAdvancedSettings(JsonValue parsedAdvancedSettings)
		{
			// Every failure in here, including bad casts of JSON values, ends in ReportException,
			// so a partial payload can leave some sections applied and later ones not.
			try {
				System.Console.WriteLine ("UpdateMyAdvancedSettings");
				// Only a JSON object is processed; any other JSON type is just logged.
				if (parsedAdvancedSettings.JsonType == JsonType.Object) {
					// Read before anything changes. autoUpdateDialDirection is true only when the
					// stored dialdirection is exactly "default", and only then does the device
					// list below decide the dial direction.
					XMLAttribute dialDirectionAttribute = ProgramManager.PageSettings.GetXMLSetting ("Application", "dialdirection");
					bool autoUpdateDialDirection = dialDirectionAttribute != null && dialDirectionAttribute.Value () == "default";
					// Devices are synced in three steps: merge the payload into MEDevicesMap,
					// build one upsert for the ids present in the payload, then delete every other
					// id from the map and the table.
					if (parsedAdvancedSettings.ContainsKey ("mex_devices")) {
						lock (ProgramManager.WritingSettings) {
							// The value is turned back into text with ParseJsonValue and parsed
							// again, and the resulting JsonValue is what the loop below iterates.
							JsonValue parsedadvsetsval = JsonValue.Parse (ProgramManager.ParseJsonValue (parsedAdvancedSettings ["mex_devices"]));
							List<string> ids = new List<string> ();
							List<string> deleteIds = new List<string> ();
							// Counts the rows appended to q. The first row uses "SELECT ... AS
							// column" and later rows use "UNION SELECT", so all rows go into one
							// INSERT statement.
							int deleteOrAdd = 0;
							string deleteids = "";
							string q = "INSERT OR REPLACE INTO me_devices (id, number, description, mex_active)";
							lock (MEDevicesMap) {
								// A new id gets a fresh MEDevice built from the row. A known id
								// has number, description and mex_active overwritten on the
								// existing object, so references to it stay valid.
								foreach (JsonValue row in parsedadvsetsval) {
									string id = (string)row ["id"];
									if (!MEDevicesMap.ContainsKey (id))
										MEDevicesMap.Add (id, new MEDevice (row));
									else {
										MEDevicesMap [id].number = (string)row ["number"];
										MEDevicesMap [id].description = (string)row ["description"];
										MEDevicesMap [id].mex_active = (bool)row ["mex_active"];
									}
									// Every id from the payload is recorded, so the next loop can
									// tell kept entries from stale ones.
									ids.Add (id);
								}
								// Example: the map holds A and B and the payload holds A and C.
								// After the merge loop the map holds A, B and C; here A and C go
								// into q and B goes into deleteids and deleteIds.
								foreach (KeyValuePair<string, MEDevice> row in MEDevicesMap) {
									if (ids.Contains (row.Value.id)) {
										// With two kept devices, q becomes "INSERT OR REPLACE INTO
										// me_devices (...) SELECT 'A' AS id, ... UNION SELECT 'C',
										// ...". Values pass through sqlCustomEscape and mex_active
										// is written as 1 or 0.
										if (deleteOrAdd == 0)
											q = q + " SELECT '" + ProgramManager.sqlCustomEscape (row.Value.id) + "' AS id, " +
												"'" + ProgramManager.sqlCustomEscape (row.Value.number) + "' AS number," +
												"'" + ProgramManager.sqlCustomEscape (row.Value.description) + "' AS description, " + (row.Value.mex_active?1:0).ToString() + " AS mex_active ";
										else
											q = q + " UNION SELECT '" + ProgramManager.sqlCustomEscape (row.Value.id) + "','" + ProgramManager.sqlCustomEscape (row.Value.number) + "','" +
											ProgramManager.sqlCustomEscape (row.Value.description) + "'," + (row.Value.mex_active?1:0).ToString();
										deleteOrAdd++;
									} else {
										deleteIds.Add (row.Value.id);
										// Comma-joined quoted ids for the DELETE ... IN(...)
										// below; for stale B and D it reads 'B','D'.
										deleteids = deleteids + (deleteids == ""? "":",") + "'" + ProgramManager.sqlCustomEscape (row.Value.id) + "'";
									}
								}
								// Stale ids are removed only after the enumeration ends, because
								// removing from a Dictionary while a foreach walks it throws
								// InvalidOperationException.
								foreach (string id in deleteIds) {
									MEDevicesMap.Remove (id);
								}
							}
							// A separate connection is opened for this sync and closed and
							// disposed in the finally block, whether or not the statements
							// succeed.
							SqliteConnection sqliteCon = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
							sqliteCon.OpenAsync ();
							System.Console.WriteLine ("me_devices open database");
							try {
								// Skipped for an empty payload, because q would then hold only the
								// column list and no SELECT, which is not a complete statement.
								if (deleteOrAdd > 0) {
									using (SqliteCommand sqliteText1 = sqliteCon.CreateCommand ()) {
										System.Console.WriteLine ("me_devices query: " + q);
										sqliteText1.CommandText = q;
										sqliteText1.ExecuteNonQuery ();
									}
								}
								// Runs only when at least one stored device is missing from the
								// payload.
								if (deleteids != "") {
									using (SqliteCommand sqliteText1 = sqliteCon.CreateCommand ()) {
										sqliteText1.CommandText = "DELETE FROM me_devices WHERE id IN(" + deleteids + ")";
										System.Console.WriteLine ("me_devices delete query: " + sqliteText1.CommandText);
										sqliteText1.ExecuteNonQuery ();
									}
								}
							} finally {
								sqliteCon.Close ();
								sqliteCon.Dispose ();
								System.Console.WriteLine ("me_devices released database");
							}
						}
					}
					//we need to update dialdirection also since this update does not contain that info now.
					if (autoUpdateDialDirection) {
						// Read after the sync, so a payload that empties the list switches to
						// "youcallpbx". Example: two devices give "normal", zero give
						// "youcallpbx". The value goes both to device local storage and to the XML
						// setting.
						bool hasMeDevices = MEDevicesMap.Count > 0;
						lock (ProgramManager.WritingSettings) {
							if (hasMeDevices) {
								ProgramManager.PageSettings.SetDeviceLocalStorageValue ("dialdirection", "normal");
								ProgramManager.PageSettings.SetXMLSetting ("Application", "dialdirection", "normal", false);
							} else {
								ProgramManager.PageSettings.SetDeviceLocalStorageValue ("dialdirection", "youcallpbx");
								ProgramManager.PageSettings.SetXMLSetting ("Application", "dialdirection", "youcallpbx", false);
							}
						}
						// Called outside the settings lock, after both stores hold the new value.
						ProgramManager.PageSettings.UpdateSettingsApplication ();
					}
					// The four blocks below call Element("Advanced") and use the result directly,
					// so the element is created here first, starting with follow_pbx_status set to
					// "false".
					if (!ProgramManager.SettingsXML.HasElement ("Advanced")) {
						lock (ProgramManager.WritingSettings) {
							XMLElement newXMLElement = new XMLElement ("Advanced");
							newXMLElement.AddAttribute ("follow_pbx_status", "false");
							ProgramManager.SettingsXML.AddElement (newXMLElement);
						}
					}
					// This and the next three blocks share one pattern: set the field on
					// MyContact, add or overwrite the matching attribute, and save the whole
					// settings file. A missing key leaves both untouched, and a payload with all
					// four keys saves the file four times.
					if (parsedAdvancedSettings.ContainsKey ("follow_pbx_status")) {
						lock (ProgramManager.WritingSettings) {
							MyContact.FollowPBXStatus = ProgramManager.ParseJsonValueToBool (parsedAdvancedSettings ["follow_pbx_status"]);
							XMLElement sett = ProgramManager.SettingsXML.Element ("Advanced");
							if (!sett.HasAttribute ("follow_pbx_status")) {
								sett.AddAttribute ("follow_pbx_status", MyContact.FollowPBXStatus);
							} else {
								sett.Attribute ("follow_pbx_status").SetValue (MyContact.FollowPBXStatus);
							}
							ProgramManager.SettingsXML.Save (ProgramManager.FileSettingsXMLPath);
						}
					}

					if (parsedAdvancedSettings.ContainsKey ("all_mes_directtoext")) {
						lock (ProgramManager.WritingSettings) {
							// Kept as text rather than converted to bool, unlike follow_pbx_status
							// and use_call_info.
							string t = ProgramManager.ParseJsonValue(parsedAdvancedSettings ["all_mes_directtoext"]);
							MyContact.AllMesDirectToExt = t;
							XMLElement sett = ProgramManager.SettingsXML.Element ("Advanced");
							if (!sett.HasAttribute ("all_mes_directtoext")) {
								sett.AddAttribute ("all_mes_directtoext", MyContact.AllMesDirectToExt);
							} else {
								sett.Attribute ("all_mes_directtoext").SetValue (MyContact.AllMesDirectToExt);
							}
							ProgramManager.SettingsXML.Save (ProgramManager.FileSettingsXMLPath);
						}
					}
					if (parsedAdvancedSettings.ContainsKey ("use_call_info")) {
						lock (ProgramManager.WritingSettings) {
							MyContact.UseCallInfo = ProgramManager.ParseJsonValueToBool (parsedAdvancedSettings ["use_call_info"]);
							XMLElement sett = ProgramManager.SettingsXML.Element ("Advanced");
							if (!sett.HasAttribute ("use_call_info")) {
								sett.AddAttribute ("use_call_info", MyContact.UseCallInfo);
							} else {
								sett.Attribute ("use_call_info").SetValue (MyContact.UseCallInfo);
							}
							ProgramManager.SettingsXML.Save (ProgramManager.FileSettingsXMLPath);
						}
					}
					if (parsedAdvancedSettings.ContainsKey ("outgoing_number")) {
						lock (ProgramManager.WritingSettings) {
							// Stored as text on MyContact and in the Advanced element;
							// LoadSavedMyAdvancedSettings reads it back from there.
							MyContact.OutgoingNumber = ProgramManager.ParseJsonValue (parsedAdvancedSettings ["outgoing_number"]);
							XMLElement sett = ProgramManager.SettingsXML.Element ("Advanced");
							if (!sett.HasAttribute ("outgoing_number")) {
								sett.AddAttribute ("outgoing_number", MyContact.OutgoingNumber);
							} else {
								sett.Attribute ("outgoing_number").SetValue (MyContact.OutgoingNumber);
							}
							ProgramManager.SettingsXML.Save (ProgramManager.FileSettingsXMLPath);
						}
					}
				} else {
					Console.WriteLine ("UpdateMyAdvancedSettings parsedAdvancedSettings was not an object!!");
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("UpdateMyAdvancedSettings", ex, true);
			}
		}

		/// <summary>
		/// Updates the bundled settings.
		/// </summary>
		/// <param name="parsedBundledSettings">Parsed bundled settings.</param>
		public void UpdateBundledSettings(JsonValue parsedBundledSettings)
		{
			try {
				// Expects the reply built from BundledAdvancedSettings, with one entry per method
				// name. A missing key makes the indexer throw, and the outer catch then skips both
				// outgoing numbers and advanced settings.
				string adv_settings = ProgramManager.ParseJsonValue(parsedBundledSettings ["get_advanced_settings"]);
				Console.WriteLine (adv_settings);
				JsonValue parsedAdvancedSettings = JsonValue.Parse (adv_settings);
				string outgoing_nrs = ProgramManager.ParseJsonValue(parsedBundledSettings ["get_outgoing_numbers"]);
				Console.WriteLine (outgoing_nrs);
				JsonValue outgoingResult = JsonValue.Parse (outgoing_nrs);
				// Outgoing numbers are applied first and only when the reply has a "result" entry;
				// advanced settings follow after them.
				if (outgoingResult.ContainsKey ("result")) {
					JsonValue parsedOutgoing = JsonValue.Parse (ProgramManager.ParseJsonValue (outgoingResult ["result"]));
					try {
						// Only an array is applied; any other shape leaves OutgoingNumberMap and
						// the table as they were.
						if (parsedOutgoing.JsonType == JsonType.Array) {
							// The settings lock is taken before the map lock, the same order
							// UpdateMyAdvancedSettings uses with MEDevicesMap.
							lock (ProgramManager.WritingSettings) {
								List<string> ids = new List<string> ();
								string q = "INSERT OR REPLACE INTO outgoing_numbers (id, number)";
								int updateOrDelete = 0;
								string deleteIds = "";
								List<string> delete = new List<string> ();
								lock (OutgoingNumberMap) {
									// Same merge, upsert and delete as the device sync. Example:
									// the map holds {1:'A', 2:'B'} and the payload holds
									// [{1,'C'}]. The map ends as {1:'C'}, id 1 is upserted, and
									// '2' is deleted from the table.
									foreach (JsonValue row in parsedOutgoing) {
										string id = (string)row ["id"];
										string number = (string)row ["number"];
										if (!OutgoingNumberMap.ContainsKey (id))
											OutgoingNumberMap.Add (id, number);
										else {
											OutgoingNumberMap [id] = number;
										}
										ids.Add (id);
									}
									foreach (KeyValuePair<string, string> row in OutgoingNumberMap) {
										if (ids.Contains (row.Key)) {
											if (updateOrDelete == 0)
												q = q + " SELECT '" + ProgramManager.sqlCustomEscape (row.Key) + "' AS id, " +
													"'" + ProgramManager.sqlCustomEscape (row.Value) + "' AS number ";
											else
												q = q + " UNION SELECT '" + ProgramManager.sqlCustomEscape (row.Key) + "','" + ProgramManager.sqlCustomEscape (row.Value) + "'";
											updateOrDelete++;
										} else {
											delete.Add (row.Key);
											// Quoted, comma-joined ids, e.g. '2','5', for the
											// DELETE ... IN(...) statement.
											deleteIds = deleteIds + (deleteIds == "" ? "" : ",") + "'" + ProgramManager.sqlCustomEscape (row.Key) + "'";
										}
									}
									foreach (string id in delete) {
										OutgoingNumberMap.Remove (id);
									}
								}
								SqliteConnection sqliteCon = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
								sqliteCon.OpenAsync ();
								try {
									// Skipped when the payload is an empty array, since q would
									// have no SELECT part.
									if (updateOrDelete > 0) {
										using (SqliteCommand sqliteText1 = sqliteCon.CreateCommand ()) {
											System.Console.WriteLine ("outgoing_numbers query: " + q);
											sqliteText1.CommandText = q;
											sqliteText1.ExecuteNonQuery ();
										}
									}
									if (deleteIds != "") {
										using (SqliteCommand sqliteText1 = sqliteCon.CreateCommand ()) {
											sqliteText1.CommandText = "DELETE FROM outgoing_numbers WHERE id IN(" + deleteIds + ")";
											System.Console.WriteLine ("outgoing_numbers delete query: " + sqliteText1.CommandText);
											sqliteText1.ExecuteNonQuery ();
										}
									}
								} finally {
									sqliteCon.Close ();
									sqliteCon.Dispose ();
									System.Console.WriteLine ("outgoing_numbers released database");
								}
							}
						}
					} catch (Exception ex) {
						ProgramManager.ReportException ("UpdateBundledSettings outgoing numbers", ex, true);
					}
				}
				// UpdateMyAdvancedSettings catches its own errors, so a bad advanced-settings
				// payload does not undo the outgoing numbers saved above.
				if (parsedAdvancedSettings.ContainsKey ("result")) {
					JsonValue parsedResult = JsonValue.Parse (ProgramManager.ParseJsonValue (parsedAdvancedSettings ["result"]));
					UpdateMyAdvancedSettings (parsedResult);
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("UpdateBundledSettings", ex, true);
			}
		}


		/// <summary>
		/// Reloads the groups.
		/// </summary>
		/// <param name="result">Result.</param>
		public void ReloadGroups(JsonValue result)
		{
			try {
				System.Console.WriteLine ("ContactHandler ReloadGroups");
				// Collects every group in the payload into one INSERT OR REPLACE statement that
				// runs after the table is cleared.
				string q = "INSERT OR REPLACE INTO user_groups (id, name, priority, visible)";
				int updateOrDelete = 0;

				List<string> ids = new List<string> ();
				lock (WritingToGroups) {
					foreach (JsonValue row in result) {
						
						// Built from the row first, mainly to read its ID for the lookup below.
						Group gNew = new Group(row);
						Group gOld = null;

						// An existing group is updated in place, so the instance already handed to
						// the pages stays the one in use. A new group goes through AddGroup, which
						// also informs both pages.
						if (UserGroupMap.TryGetValue (gNew.ID, out gOld)) {
							//gOld is now set to the group in the static List
							gOld.UpdateInfo (row);
						}
						else {
							//create a new group based on value that was given.
							gOld = gNew;
							AddGroup (gOld);
						}

						ids.Add (gOld.ID);
						// The first group sets the column aliases and later groups are joined with
						// UNION SELECT. Priority and the 1 or 0 visible flag are written as quoted
						// text.
						if (updateOrDelete == 0)
							q = q + " SELECT '" + ProgramManager.sqlCustomEscape(gOld.ID) + "' AS id,'" + ProgramManager.sqlCustomEscape (gOld.Name) + "' AS name,'" + gOld.Priority.ToString() + "' AS priority,'" + (gOld.Visible ? 1 : 0).ToString() + "' AS visible";
						else
							q = q + " UNION SELECT '" + ProgramManager.sqlCustomEscape(gOld.ID) + "','" + ProgramManager.sqlCustomEscape (gOld.Name) + "','" + gOld.Priority.ToString() + "','" + (gOld.Visible ? 1 : 0).ToString() + "'";
						updateOrDelete++;
					}
					// Iterates a ToList copy because RemoveGroup removes from UserGroups inside
					// the loop. A group whose ID is absent from the payload is dropped from the
					// maps and both pages.
					foreach (Group g in UserGroups.ToList()) {
						if (!ids.Contains (g.ID)) {
							RemoveGroup (g);
						}
					}

					// The list is sorted before ReOrderGroups, so the pages are reordered after
					// UserGroups is already in priority order.
					UserGroups.Sort (new SortGroupsOnPriority ());
					// Example: three groups with one hidden give 2.
					VisibleGroupCount = UserGroups.Count (g => g.Visible);
					ReOrderGroups ();

					// The table is replaced inside one transaction: DELETE all rows, then insert
					// the payload. On failure the rollback restores the previous rows; the
					// in-memory groups changed above stay as they are.
					SqliteConnection sqliteCon = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
					sqliteCon.OpenAsync ();
					SqliteTransaction dbtrans = sqliteCon.BeginTransaction ();
					try {
						using (SqliteCommand sqliteText1 = sqliteCon.CreateCommand ()) {
							sqliteText1.Connection = sqliteCon;
							sqliteText1.Transaction = dbtrans;

							sqliteText1.CommandText = "DELETE FROM user_groups";
							sqliteText1.ExecuteNonQuery ();
						}
						// An empty payload clears the table and skips the insert, since q would
						// have no SELECT part.
						if (updateOrDelete > 0) {
							using (SqliteCommand sqliteText1 = sqliteCon.CreateCommand ()) {
								sqliteText1.Connection = sqliteCon;
								sqliteText1.Transaction = dbtrans;

								sqliteText1.CommandText = q;
								sqliteText1.ExecuteNonQuery ();
							}
						}
						dbtrans.Commit ();
					} catch (Exception e) {
						ProgramManager.ReportException ("ReloadGroups Commit", e, true);
						try {
							dbtrans.Rollback ();
						} catch (Exception rbex) {
							ProgramManager.ReportException ("ReloadGroups Rollback", rbex, true);
						}
					} finally {
						sqliteCon.Close ();
						sqliteCon.Dispose ();
					}
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("ReloadGroups", ex, true);
			}
		}

		/// <summary>
		/// Downloads the groups.
		/// </summary>
		/// <returns><c>true</c>, if groups was downloaded, <c>false</c> otherwise.</returns>
		public bool DownloadGroups()
		{
			bool success = false;
			try {
				System.Console.WriteLine ("Downloading all groups");

				// A blocking call; a WebException from it is handled by the first catch below.
				var result = ProgramManager.WebService.get_groups();
				System.Console.WriteLine (result);
				JsonValue parsedResult = JsonValue.Parse(result);

				// Set only after a successful download, while ReloadGroups rebuilds the groups.
				ProgramManager.MainHandler.SetLoadingScreen (ProgramManager.MainHandler.GetStringByKeyName("downloading_contact_groups"));
				ReloadGroups (parsedResult);
				System.Console.WriteLine("All groups are downloaded!");
				success = true;
			}
			catch (WebException ex)
			{
				success = false;
				// Network failures go to WebExceptionHandler and switch the loading text to saved
				// groups; the method returns false.
				ProgramManager.WebExceptionHandler ("DownloadGroups", ex);
				ProgramManager.MainHandler.SetLoadingScreen (ProgramManager.MainHandler.GetStringByKeyName("loading_saved_contact_groups"));
			}
			catch (Exception ex) {
				success = false;
				ProgramManager.ReportException ("DownloadGroups", ex, true);
			}
			// True once ReloadGroups has returned. ReloadGroups reports its own errors, so a
			// failed database write still gives true here.
			return success;
		}

		/// <summary>
		/// Loads the saved groups from DB.
		/// </summary>
		public void LoadSavedGroupsFromDB(){
			System.Console.WriteLine ("Loading groups from the Database!");
			// Rows are collected into this local list and handed to AddGroup only after the
			// connection is closed.
			List<Group> groups = new List<Group> ();
			lock (WritingToGroups) {
				SqliteConnection dbcon = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
				dbcon.OpenAsync ();
				try {
					using (SqliteCommand dbcmd = dbcon.CreateCommand()) {
						dbcmd.CommandText = "SELECT * from user_groups";
						SqliteDataReader reader = dbcmd.ExecuteReader ();
						while (reader.Read ()) {
                            System.Console.WriteLine("Read user_groups database");
							try {
								// Group is built from the stored name and then gets priority,
								// visibility and ID from the same row.
								Group g = new Group (reader ["name"].ToString ());
								int res = -1;
								// A value that does not parse as int gives -1; e.g. "3" gives 3
								// and "" gives -1.
								g.Priority = int.TryParse (reader ["priority"].ToString (), out res) ? res : -1 ;
								// Visible is true only when the column value unboxes as an int
								// equal to 1; any other value, including NULL, gives false.
								g.Visible = reader["visible"] as int? == 1 ? true : false;
								g.ID = reader ["id"].ToString ();
								    
								groups.Add (g);
							} catch (SqliteException ex) {
								ProgramManager.ReportException ("LoadSavedGroupsFromDB", ex, true);
							}
						}
                        System.Console.WriteLine("DBLoaded groups: " + groups.Count);
					}
				} catch (Exception ex) {
					ProgramManager.ReportException ("LoadSavedGroupsFromDB", ex, true);
				} finally {
					dbcon.Close ();
					dbcon.Dispose ();
				}

				System.Console.WriteLine("Groups loaded from database!");
				// The rows are sorted by priority and added one by one. AddGroup uses
				// Dictionary.Add, so this expects UserGroupMap not to hold these IDs yet, as after
				// ResetGroups.
				if (groups.Count > 0) {
					groups.Sort(new SortGroupsOnPriority ());
					foreach (Group g in groups.ToList()) {
						AddGroup (g);
					}
				}
			}
		}

		/// <summary>
		/// Adds the group.
		/// </summary>
		/// <param name="g">G.</param>
		public void AddGroup(Group g)
		{
			System.Console.WriteLine ("Added Group: " + g.Name);
			// Dictionary.Add throws ArgumentException on a duplicate ID before the list or the
			// pages are touched. In that case none of the four places gets the group.
			UserGroupMap.Add (g.ID, g);
			UserGroups.Add (g);
			ProgramManager.PageExtensions.AddGroup (g);
			ProgramManager.PageSettings.AddGroupAbstract (g);
		}

		/// <summary>
		/// Removes the group.
		/// </summary>
		/// <param name="g">G.</param>
		public void RemoveGroup(Group g)
		{
            System.Console.WriteLine ("Removed Group: " + g.Name);
			// Removing an ID or a group that is not present is a no-op for both collections.
			UserGroupMap.Remove (g.ID);
			UserGroups.Remove (g);
			ProgramManager.PageExtensions.RemoveGroup (g);
			ProgramManager.PageSettings.RemoveGroupAbstract (g);
		}

		/// <summary>
		/// Sorting the UserGroups list the way we want them to be in the layout
		/// </summary>
		public void ReOrderGroups()
		{
			// Does not reorder UserGroups itself. ReloadGroups sorts the list before calling this,
			// and the two pages reorder their own views.
			ProgramManager.PageExtensions.ReOrderGroupsAbstract ();
			ProgramManager.PageSettings.ReOrderGroupsAbstract ();
		}
		/// <summary>
		/// Resets the groups.
		/// </summary>
		public void ResetGroups()
		{
			// Pages are cleared before the data, so they do not keep showing groups that are no
			// longer in UserGroups.
			ProgramManager.PageExtensions.ClearGroups();
			ProgramManager.PageSettings.ClearGroupsAbstract ();
			UserGroupMap.Clear();
			UserGroups.Clear();
		}

		public string BundledAdvancedSettings() {
			// One request carries two calls in a JSON array: get_advanced_settings with
			// MyContact.Extension as its only parameter, and get_outgoing_numbers without
			// parameters. UpdateBundledSettings reads the reply by these method names.
			string get_advanced_settings = "{\"method_name\":\"get_advanced_settings\", \"parameters\":[\"" + MyContact.Extension + "\"]}";
			string get_outgoing_numbers = "{\"method_name\":\"get_outgoing_numbers\", \"parameters\":[]}";
			string res = ProgramManager.WebService.bundled_method_request ("[" + get_advanced_settings + "," + get_outgoing_numbers + "]");
			return res;		
		}

		/// <summary>
		/// Downloads my advanced settings.
		/// </summary>
		/// <returns><c>true</c>, if my advanced settings was downloaded, <c>false</c> otherwise.</returns>
		public bool DownloadMyAdvancedSettings()
		{
			bool success = false;
			try {
				// Blocking request; a network or parse failure ends in the catch below and the
				// method returns false.
				string res = BundledAdvancedSettings ();
				System.Console.WriteLine ("advanced res " + res);
				JsonValue result = JsonValue.Parse(res);
		        System.Console.WriteLine ("Parse ma_ident");
				System.Console.WriteLine ("Downloading my contacts advanced settings");
				// Set after the reply has been parsed, while UpdateBundledSettings applies it.
				ProgramManager.MainHandler.SetLoadingScreen (ProgramManager.MainHandler.GetStringByKeyName ("downloading_advanced_settings"));
				UpdateBundledSettings (result);
				// UpdateBundledSettings reports its own errors, so true means only that the reply
				// arrived and parsed.
				success = true;
				System.Console.WriteLine ("DownloadMyAdvancedSettings Finnished");
					
			} catch (Exception ex) {
				ProgramManager.ReportException ("DownloadMyAdvancedSettings", ex, true);
			}
			return success;
		}

		/// <summary>
		/// Loads my saved advanced settings from database.
		/// </summary>
		public void LoadSavedMyAdvancedSettings()
		{
			// Rebuilds MEDevicesMap, OutgoingNumberMap and MyContact's advanced fields from the
			// me_devices and outgoing_numbers tables and the Advanced XML element.
			SqliteConnection sqliteCon = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
			sqliteCon.OpenAsync ();
			System.Console.WriteLine ("LoadSavedMyAdvancedSettings open database");
			try {
				using (SqliteCommand sqliteText = sqliteCon.CreateCommand ()) {
					sqliteText.CommandText = "SELECT * from me_devices";

					SqliteDataReader reader = sqliteText.ExecuteReader ();
					while (reader.Read ()) {
						string id = reader ["id"].ToString ();
						System.Console.WriteLine("MEX DEVICE " + id);
						// The device is active only when mex_active unboxes as an int equal to 1.
						bool active = (reader ["mex_active"] as int? == 1);
						lock (MEDevicesMap) {
							// Dictionary.Add throws on an id already in the map. That ends the
							// method in the catch before outgoing numbers or XML values are read,
							// so this expects empty maps, as after Reset.
							MEDevicesMap.Add (id, new MEDevice (id, reader ["number"].ToString (), reader ["description"].ToString (), active));
						}
					}
				}
				using (SqliteCommand sqliteText = sqliteCon.CreateCommand ()) {
					sqliteText.CommandText = "SELECT * from outgoing_numbers";

					SqliteDataReader reader = sqliteText.ExecuteReader ();
					while (reader.Read ()) {
						string id = reader ["id"].ToString ();
						System.Console.WriteLine ("outgoing_numbers " + id);
						lock (OutgoingNumberMap) {
							OutgoingNumberMap.Add (id, reader ["number"].ToString ());
						}
					}
				}
				// Reads back the four attributes UpdateMyAdvancedSettings writes. Each missing
				// attribute leaves the current MyContact value unchanged.
				if (ProgramManager.SettingsXML.HasElement ("Advanced")) {
					if (ProgramManager.SettingsXML.Element ("Advanced").HasAttribute ("follow_pbx_status")) {
						MyContact.FollowPBXStatus = ProgramManager.SettingsXML.Element ("Advanced").Attribute ("follow_pbx_status").ValueAsBool ();
					}
					if (ProgramManager.SettingsXML.Element ("Advanced").HasAttribute ("outgoing_number")) {
						MyContact.OutgoingNumber = ProgramManager.SettingsXML.Element ("Advanced").Attribute ("outgoing_number").Value();
					}
					if (ProgramManager.SettingsXML.Element ("Advanced").HasAttribute ("all_mes_directtoext")) {
						MyContact.AllMesDirectToExt = ProgramManager.SettingsXML.Element ("Advanced").Attribute ("all_mes_directtoext").Value();
					}
					if (ProgramManager.SettingsXML.Element ("Advanced").HasAttribute ("use_call_info")) {
						MyContact.UseCallInfo = ProgramManager.SettingsXML.Element ("Advanced").Attribute ("use_call_info").ValueAsBool ();
					}
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("LoadSavedMyAdvancedSettings", ex, true);
			} finally {
				sqliteCon.Close ();
				sqliteCon.Dispose ();
				System.Console.WriteLine ("LoadSavedMyAdvancedSettings released database");
			}
		}

		/// <summary>
		/// Gets the last updated time variables from the database.
		/// </summary>
		/// <returns>The last updated vars.</returns>
		/// <param name="db">Db.</param>
		/// <param name="type">Type.</param>
		private Tuple<string, string> GetLastUpdatedVars(SqliteConnection db, string type)
		{
			// Both values stay "" when persistent_data has no rows for the type, which is the
			// state after Reset or on a first run.
			string result_last_epoch = "";
			string result_last_id = "";
			using (SqliteCommand sqliteText = db.CreateCommand ()) {
				// Example: type "users" asks for users_last_epoch and users_last_id, the keys
				// AlterContacts writes after a user download.
				sqliteText.CommandText = "SELECT the_key, the_value from persistent_data WHERE the_key IN('" + type + "_last_epoch', '" + type + "_last_id')";

				SqliteDataReader reader = sqliteText.ExecuteReader ();
				while (reader.Read ()) {
					if (reader ["the_key"].ToString () == type + "_last_epoch")
						result_last_epoch = reader ["the_value"].ToString ();
					else if (reader ["the_key"].ToString () == type + "_last_id")
						result_last_id = reader ["the_value"].ToString ();
				}
			}
			// Item1 is the epoch and Item2 the id, in the order DownloadContactsAndSubscribe
			// expects.
			return new Tuple<string, string>(result_last_epoch, result_last_id);
		}

		/// <summary>
		/// Reses the contacts.
		/// </summary>
		/// <param name="soft">If set to <c>true</c> soft.</param>
		/// <param name="type">Type.</param>
		/// <param name="downloadNewData">If set to <c>true</c> download new data.</param>
		public void Reset(bool soft, ContactType type, bool downloadNewData, bool resetUserGroups)
		{
			System.Console.WriteLine ("Reset contacts type: " + type.ToString());
			List<string> reset = new List<string> ();
			// Entered before the try and released in its finally, so the lock is freed even when a
			// step below throws.
			Monitor.Enter (WritingToContacts);
			try {
				// A soft reset keeps the lists, UI, images and data tables and clears only the
				// sync markers below, so the next download is a full one. A hard reset also
				// empties the selected lists, UI and tables.
				if (!soft) {
					ProgramManager.PageExtensions.ClearAllContacts (type);
					if (type == ContactType.All) {
						//reload groups
						if (resetUserGroups) {
							ResetGroups ();
							reset.Add ("DELETE FROM user_groups");
						}
						UserContacts.Clear ();
						UserContactsMap.Clear ();
						PhonebookContacts.Clear ();
						PhonebookContactsMap.Clear ();
						reset.Add ("DELETE FROM phonebook");
						reset.Add ("DELETE FROM users");
						reset.Add ("DELETE FROM user_group_mappings");
						reset.Add ("DELETE FROM contact_fields");
						reset.Add ("DELETE FROM me_devices");
						reset.Add ("DELETE FROM outgoing_numbers");

						// Cached photos are deleted together with the rows that name them.
						ProgramManager.MainHandler.ClearImageFolder (MainHandler.ImageFolder.userphoto);
						ProgramManager.MainHandler.ClearImageFolder (MainHandler.ImageFolder.phonebookphoto);
					} else if (type == ContactType.User) {
						if (resetUserGroups) {
							ResetGroups ();
							reset.Add ("DELETE FROM user_groups");
						}
						UserContacts.Clear ();
						UserContactsMap.Clear ();
						reset.Add ("DELETE FROM users");
						reset.Add ("DELETE FROM user_group_mappings");
						// contact_fields holds both kinds of contacts; the ID prefix selects the
						// rows, "extension%" for users and "phonebook%" for phonebook.
						reset.Add ("DELETE FROM contact_fields WHERE contact_id LIKE 'extension%'");
						reset.Add ("DELETE FROM me_devices");
						reset.Add ("DELETE FROM outgoing_numbers");

						ProgramManager.MainHandler.ClearImageFolder (MainHandler.ImageFolder.userphoto);
					} else {
						PhonebookContacts.Clear ();
						PhonebookContactsMap.Clear ();
						reset = new List<string> ();
						reset.Add ("DELETE FROM phonebook");
						reset.Add ("DELETE FROM contact_fields WHERE contact_id LIKE 'phonebook%'");

						ProgramManager.MainHandler.ClearImageFolder (MainHandler.ImageFolder.phonebookphoto);
					}
				}


				// Runs for soft and hard resets alike. Example: '%user%' matches users_last_epoch
				// and users_last_id, so the next user download sends empty markers.
				if (type == ContactType.All) {
					reset.Add("DELETE FROM persistent_data WHERE the_key LIKE '%user%' OR the_key LIKE '%phonebook%'");
				}
				else if (type == ContactType.User) {
					reset.Add("DELETE FROM persistent_data WHERE the_key LIKE '%user%'");
				}
				else {
					reset.Add("DELETE FROM persistent_data WHERE the_key LIKE '%phonebook%'");
				}
				// All queued DELETE statements run in one transaction. On failure the rollback
				// keeps the tables, while the in-memory clearing done above stays.
				SqliteConnection sqliteCon = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
				sqliteCon.OpenAsync ();
				SqliteTransaction dbtrans = sqliteCon.BeginTransaction ();
				try {
					foreach (string q in reset) {
						using (SqliteCommand sqliteText1 = sqliteCon.CreateCommand ()) {
							sqliteText1.Connection = sqliteCon;
							sqliteText1.Transaction = dbtrans;
			
							sqliteText1.CommandText = q;
							sqliteText1.ExecuteNonQuery ();
						}
					}
					dbtrans.Commit ();
				} catch (Exception ex) {
					ProgramManager.ReportException ("ContactHandler Reset Commit", ex, true);
					try {
						dbtrans.Rollback ();
					} catch (Exception rbex) {
						ProgramManager.ReportException ("ContactHandler Reset Rollback", rbex, true);
					}
				} finally {
					sqliteCon.Close ();
					sqliteCon.Dispose ();
				}
				// The download runs on its own thread, which waits for WritingToContacts until
				// this method releases it in its finally block. For All, users are downloaded
				// before phonebook contacts, one after the other.
				if (downloadNewData) {
					System.Console.WriteLine("Content reset now download new data");
					Thread downloadContacts = ProgramManager.ThreadHandler.CreateThread (delegate {
						if (type == ContactType.All)
						{
							DownloadContactsAndSubscribe (ContactType.User);
							DownloadContactsAndSubscribe (ContactType.Phonebook);
						}
						else if (type == ContactType.User)
							DownloadContactsAndSubscribe (ContactType.User);
						else
							DownloadContactsAndSubscribe (ContactType.Phonebook);
					});
					downloadContacts.Start ();
				}
			}
			catch (Exception ex) {
				ProgramManager.ReportException ("ContactHandler Reset", ex, true);
			}
			finally {
				Monitor.Exit (WritingToContacts);
			}
		}

		/// <summary>
		/// The one thats are actually doing something with the information received from the API. Adding and updateing contacts
		/// </summary>
		/// <param name="parsedContactInfo">Parsed contact info.</param>
		/// <param name="type">Type.</param>
		/// <param name="db">Db.</param>
		/// <param name="parsedLastUpdateInfo">Parsed last update info.</param>
		private void AlterContacts(JsonValue parsedContactInfo, ContactType type, SqliteConnection db, JsonValue parsedLastUpdateInfoUser, JsonValue parsedLastUpdateInfoPb, bool optimized, bool update)
		{
			// parsedContactInfo is a JSON object whose values are contact records. Each value
			// becomes a Contact and is merged into the lists, the pages and batched SQL for the
			// given connection.
			System.Console.WriteLine ("AlterContacts");
			// Held across all in-memory changes and the database write, and released in the
			// finally block.
			Monitor.Enter (WritingToContacts);
			try {
				// Collects subscriptions for contacts the server reports during an update pass
				// that are not yet in the maps; those contacts are not added to the lists.
				SubscriptionFactory SubscribeFactory = new SubscriptionFactory ();
				// Each list holds one or more complete statements. Every statement is a SELECT ...
				// UNION SELECT chain, and a new statement starts once a chain passes 300 rows.
				List<string> qUsers = new List<string> ();
				List<string> qPhonebook = new List<string> ();
				List<string> qPhonebookOwner = new List<string> ();
				List<string> qFields = new List<string> ();
				List<string> qUtgon = new List<string> ();

				string PbColumns = "INSERT OR REPLACE INTO phonebook (contact_id, id, extension, number, name, photo_filename)";
				// Used instead of PbColumns for contacts with a non-empty Owner, so the owner
				// column is written only for them.
				string PbOwnerColumns = "INSERT OR REPLACE INTO phonebook (contact_id, id, extension, number, name, photo_filename, owner)";
				string UserColumns = "INSERT OR REPLACE INTO users (contact_id, extension, favorite, name, givenname, surname, notice, statusraw, status, statustext, forwardnumber, lastforward, returntime, parkedcalls, voicemail, followpbx, deviceprofile, photo_filename, settings_profile, profile_name, return_time_epoch)";
				string UtgonColumns = "INSERT OR REPLACE INTO user_group_mappings (group_id, extension)";
				string FieldsColumns = "INSERT OR REPLACE INTO contact_fields (contact_id, type, label, data)";
				// Quoted contact IDs whose contact_fields rows are deleted before the fresh field
				// rows are inserted.
				string DeleteFields = "";
				// Quoted extensions whose user_group_mappings rows are deleted before the fresh
				// mappings are inserted.
				string DeleteUsers = "";

				// The previous size is recorded only for the type being altered. A non-zero count
				// enables removal detection, and zero allows the progress screen below.
				int prevUserCount = (type == ContactType.User ? UserContacts.Count : 0);
				int prevPbCount = (type == ContactType.Phonebook ? PhonebookContacts.Count : 0);

				// Counts processed contacts. It is the separator counter for DeleteFields and,
				// when non-zero, allows removal detection.
				int deleteOrAdd = 0;
				int deleteOrAddPB = 0;
				int deleteOrAddPBO = 0;
				int addedUsers = 0;
				// Row count of the current users chunk, reset to 0 after 300 so the next contact
				// starts a new statement. deleteOrAddPB, deleteOrAddPBO, addR_Utgon and
				// deleteOrAddFields work the same way.
				int deleteOrAddUSERS = 0;
				int addR_Utgon = 0;

				int deleteOrAddFields = 0;

				// Set when the user or phonebook list gains an entry, or when a user goes from
				// offline to online; the matching page list is re-sorted at the end.
				bool usersChanged = false;
				bool phonebookContactsChanged = false;

				//handle many contacts
				int manyContacts = 0;
				bool showLoadingScreenMaxNumber = false;
				// Only a first load, with an empty list, of more than 500 contacts shows a
				// countdown. Example: 800 contacts show 799, 798 and so on. In every other pass
				// manyContacts starts at 0 and only goes negative, so no count is shown.
				if ((type == ContactType.User && prevUserCount == 0 && parsedContactInfo.Count > 500) ||
					(type == ContactType.Phonebook && prevPbCount == 0 && parsedContactInfo.Count > 500))
				{
					Console.WriteLine ("manyContacts!!!!");
					showLoadingScreenMaxNumber = true;
					ProgramManager.MainHandler.HideLoadingScreen (false);
					manyContacts = parsedContactInfo.Count;
					ProgramManager.MainHandler.SetLoadingScreen (ProgramManager.MainHandler.GetStringByKeyName ("sync_contacts"));
				}

				foreach (KeyValuePair<string, JsonValue> row in parsedContactInfo) {
					// The contact's ID comes from the record itself; the object key of the row is
					// not used.
					Contact newContact = new Contact (row.Value);
					Contact oldContact = null;
					// A record without an ID is skipped entirely: no list entry, no SQL rows and
					// no countdown step.
					if (newContact.ID == null) {
						//something is wrong!!!!
						System.Console.WriteLine ("Alter contact: CONTACT ID IS NULL! Something is really wrong!!");
					} else {
						// Extension contacts. An existing one has its group membership diffed
						// against the pages before UpdateInfo replaces its data.
						if (newContact.ID.StartsWith ("extension")) {
							if (UserContactsMap.TryGetValue (newContact.ID, out oldContact)) {
								// Example: old groups {a, b} and new groups {b, c}. The contact
								// leaves a here and joins c in the next loop.
								foreach (string groupID in oldContact.GroupsID) {
									if (!newContact.GroupsID.Contains (groupID)) {
										//remove contact from group
										ProgramManager.PageExtensions.RemoveContactFromGroupAbstract (oldContact, groupID);
									}
								}
								foreach (string groupID in newContact.GroupsID) {
									if (!oldContact.GroupsID.Contains (groupID)) {
										//add contact to group
										ProgramManager.PageExtensions.AddContactToGroupAbstract (oldContact, groupID);
									}
								}
								// Only an offline-to-online change forces a re-sort; other status
								// changes do not.
								if (oldContact.Status == "offline" && newContact.Status != "offline") {
									usersChanged = true;
								}
								// The first pass that contains the own contact only arms
								// ShowProfileChangeInfo. Later passes flash the notice for 5
								// seconds when the settings profile changes to "0".
								if (ProgramManager.ContactHandler.MyContact.ID == oldContact.ID) {
									if (ProgramManager.ContactHandler.ShowProfileChangeInfo && oldContact.SettingsProfile != newContact.SettingsProfile && newContact.SettingsProfile == "0")
									{
										ProgramManager.MainHandler.FlashInfo (ProgramManager.MainHandler.GetStringByKeyName ("profile_changed_to_main"), 5000);
									}
									ProgramManager.ContactHandler.ShowProfileChangeInfo = true;
								}
								// Captured before UpdateInfo overwrites it, so the favorite change
								// can be detected.
								bool oldFavorite = oldContact.Favorite;
								// When UpdateInfo returns false, the contact gets no database
								// rows, no field rows, no settings reload and no countdown step in
								// this pass.
								if (!oldContact.UpdateInfo (row.Value))
									continue;
								// The pages treat favorites as the group "favorite", so a favorite
								// flag change moves the contact in or out of it.
								if (oldFavorite && !oldContact.Favorite)
									ProgramManager.PageExtensions.RemoveContactFromGroupAbstract (oldContact, "favorite");
								else if (oldContact.Favorite && !oldFavorite)
									ProgramManager.PageExtensions.AddContactToGroupAbstract (oldContact, "favorite");
							} else {
								// The own extension is merged into the existing MyContact, so the
								// object from Init ends up in UserContacts.
								if (newContact.Extension == ProgramManager.Extension) {
									MyContact.UpdateInfo (newContact);
									oldContact = MyContact;
								} else
									oldContact = newContact;
								// An update pass never adds unknown contacts. It only queues them
								// in SubscribeFactory and moves on to the next record.
								if (update) {
									SubscribeFactory.CreateSubscription (SubscriptionFactory.EventTypes.contact_update, oldContact.ID);
									System.Console.WriteLine ("Subscribing on missing user contacts. Happens when rights to users change!");
									continue;
								}
								// New contacts go into the list, the map and the page, and are
								// queued in UserSubscriptions, which is sent at the end of the
								// pass.
								UserContacts.Add (oldContact);
								UserContactsMap.Add (oldContact.ID, oldContact);
								ProgramManager.PageExtensions.AddContact (oldContact);
								UserSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.contact_update, oldContact.ID);
								usersChanged = true;
							}	
							// A missing return epoch is written as SQL NULL, not as the text
							// 'NULL'. Any other value is escaped and quoted.
							string returnTimesql = oldContact.ReturnTimeEpoch == null ? "NULL" : '\'' + ProgramManager.sqlCustomEscape (oldContact.ReturnTimeEpoch) + '\'';
							// Chunking example: the counter reaches 301 after the 301st contact,
							// exceeds 300 and resets to 0, so contact 302 starts a second INSERT.
							// Each statement holds at most 301 rows.
							if (deleteOrAddUSERS == 0) {
								qUsers.Add (UserColumns);
								qUsers [qUsers.Count - 1] = qUsers [qUsers.Count - 1] + " SELECT '" + ProgramManager.sqlCustomEscape (oldContact.ID) + "' AS contact_id," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.Extension) + "' AS extension," +
									"'" + (oldContact.Favorite?1:0).ToString() + "' AS favorite," +
								  	"'" + ProgramManager.sqlCustomEscape (oldContact.Name) + "' AS name," +
								    "'" + ProgramManager.sqlCustomEscape(oldContact.Givenname) + "' AS givenname," +
								    "'" + ProgramManager.sqlCustomEscape(oldContact.Surname) + "' AS surname," +
								    "'" + ProgramManager.sqlCustomEscape(oldContact.Notice) + "' AS notice," +
					                "'" + ProgramManager.sqlCustomEscape (oldContact.StatusRaw) + "' AS statusraw," +
					                "'" + ProgramManager.sqlCustomEscape (oldContact.Status) + "' AS status," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.StatusText) + "' AS statustext," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.ForwardNumber) + "' AS forwardnumber," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.LastForward) + "' AS lastforward," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.ReturnTime) + "' AS returntime," +
									"'" + oldContact.ParkedCalls.ToString () + "' AS parkedcalls," +
									"'" + (oldContact.VoiceMail?1:0).ToString() + "' AS voicemail," +
									"'" + (oldContact.FollowPBXStatus?1:0).ToString() + "' AS followpbx," +
				                    "'" + ProgramManager.sqlCustomEscape(oldContact.DeviceProfile) + "' AS deviceprofile," +
				                    "'" + ProgramManager.sqlCustomEscape(oldContact.PhotoFileName) + "' AS photo_filename,"	+
				                    "'" + ProgramManager.sqlCustomEscape(oldContact.SettingsProfile) + "' AS settings_profile," +
				                    "'" + ProgramManager.sqlCustomEscape(oldContact.ProfileName) + "' AS profile_name," +
				                    returnTimesql + " AS return_time_epoch";
							} else
								qUsers [qUsers.Count - 1] = qUsers [qUsers.Count - 1] + " UNION SELECT '" + ProgramManager.sqlCustomEscape (oldContact.ID) + "'," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.Extension) + "'," +
									"'" + (oldContact.Favorite?1:0).ToString() + "'," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.Name) + "'," +
									"'" + ProgramManager.sqlCustomEscape(oldContact.Givenname) + "'," +
									"'" + ProgramManager.sqlCustomEscape(oldContact.Surname) + "'," +
									"'" + ProgramManager.sqlCustomEscape(oldContact.Notice) + "'," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.StatusRaw) + "'," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.Status) + "'," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.StatusText) + "'," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.ForwardNumber) + "'," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.LastForward) + "'," +
									"'" + ProgramManager.sqlCustomEscape (oldContact.ReturnTime) + "'," +
									"'" + oldContact.ParkedCalls.ToString () + "'," +
									"'" + (oldContact.VoiceMail?1:0).ToString() + "'," +
									"'" + (oldContact.FollowPBXStatus?1:0).ToString() + "'," +
									"'" + ProgramManager.sqlCustomEscape(oldContact.DeviceProfile) + "'," +
									"'" + ProgramManager.sqlCustomEscape(oldContact.PhotoFileName) + "'," +
									"'" + ProgramManager.sqlCustomEscape(oldContact.SettingsProfile) + "'," +
									"'" + ProgramManager.sqlCustomEscape(oldContact.ProfileName) + "'," +
									returnTimesql;
							// addedUsers is never reset, so DeleteUsers stays one comma-joined
							// list across all chunks, e.g. " '100','101'".
							DeleteUsers = DeleteUsers + (addedUsers == 0 ? " " : ",") + "'" + ProgramManager.sqlCustomEscape (oldContact.Extension) + "'";
							deleteOrAddUSERS++;

							addedUsers++;

							if (deleteOrAddUSERS > 300)
								deleteOrAddUSERS = 0;


							// One user_group_mappings row is written per group of the contact. The
							// chunk counter runs across contacts, so one statement can mix rows of
							// several extensions.
							foreach (string groupID in oldContact.GroupsID) {
								if (addR_Utgon == 0)
									qUtgon.Add (UtgonColumns + " SELECT '" + ProgramManager.sqlCustomEscape (groupID) + "' AS group_id," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Extension) + "' AS extension");
								else
									qUtgon [qUtgon.Count - 1] = qUtgon [qUtgon.Count - 1] + " UNION SELECT '" + ProgramManager.sqlCustomEscape (groupID) + "','" + ProgramManager.sqlCustomEscape (oldContact.Extension) + "'";
								addR_Utgon++;

								if (addR_Utgon > 300)
									addR_Utgon = 0;
							}
						}
						// A phonebook record is taken only when the user has the right for its
						// kind or this is an update pass. Otherwise oldContact stays null and the
						// record ends in the null branch below.
						if (newContact.ID.StartsWith ("phonebook") && (RightsToContact (newContact) || update)) {
							if (PhonebookContactsMap.TryGetValue (newContact.ID, out oldContact)) {
								//add params
								oldContact.UpdateInfo (row.Value);
							} else {
								oldContact = newContact;
								if (update) {
									SubscribeFactory.CreateSubscription (SubscriptionFactory.EventTypes.contact_update, oldContact.ID);
									System.Console.WriteLine ("Subscribing on missing phonebook contacts. Happens when rights to phonebook changes!");
									continue;
								}
								PhonebookContacts.Add (oldContact);
								PhonebookContactsMap.Add (oldContact.ID, oldContact);
								ProgramManager.PageExtensions.AddContact (oldContact);
								PhoneBookSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.contact_update, oldContact.ID);
								phonebookContactsChanged = true;
							}
							// Contacts without an Owner go to the statements without the owner
							// column, all others to the owner statements.
							if (oldContact.Owner == "") {
								if (deleteOrAddPB == 0) {
									qPhonebook.Add (PbColumns);
									qPhonebook [qPhonebook.Count - 1] = qPhonebook [qPhonebook.Count - 1] + " SELECT '" + ProgramManager.sqlCustomEscape (oldContact.ID) + "' AS contact_id," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.ID.Split ('_') [1]) + "' AS id," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Extension) + "' AS extension," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.GetFirstNumber ()) + "' AS number," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Name) + "' AS name," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.PhotoFileName) + "' AS photo_filename";
								} else
									qPhonebook [qPhonebook.Count - 1] = qPhonebook [qPhonebook.Count - 1] + " UNION SELECT '" + ProgramManager.sqlCustomEscape (oldContact.ID) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.ID.Split ('_') [1]) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Extension) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.GetFirstNumber ()) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Name) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.PhotoFileName) + "'";
								deleteOrAddPB++;

								if (deleteOrAddPB > 300)
									deleteOrAddPB = 0;
							} else {
								if (deleteOrAddPBO == 0) {
									qPhonebookOwner.Add (PbOwnerColumns);
									qPhonebookOwner [qPhonebookOwner.Count - 1] = qPhonebookOwner [qPhonebookOwner.Count - 1] + " SELECT '" + ProgramManager.sqlCustomEscape (oldContact.ID) + "' AS contact_id," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.ID.Split ('_') [1]) + "' AS id," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Extension) + "' AS extension," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.GetFirstNumber ()) + "' AS number," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Name) + "' AS name," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.PhotoFileName) + "' AS photo_filename," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Owner) + "' AS owner";
								} else
									qPhonebookOwner [qPhonebookOwner.Count - 1] = qPhonebookOwner [qPhonebookOwner.Count - 1] + " UNION SELECT '" + ProgramManager.sqlCustomEscape (oldContact.ID) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.ID.Split ('_') [1]) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Extension) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.GetFirstNumber ()) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Name) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.PhotoFileName) + "'," +
										"'" + ProgramManager.sqlCustomEscape (oldContact.Owner) + "'";
								deleteOrAddPBO++;
								if (deleteOrAddPBO > 300)
									deleteOrAddPBO = 0;
							}
						}

						// Reached with null for phonebook records skipped for lack of rights, and
						// for any ID that starts with neither prefix.
						if (oldContact == null) {
							//something is wrong!!!!
							System.Console.WriteLine ("Alter contact: CONTACT WAS NULL! Something is really wrong!!");
						} else {
							// All fields of the contact are rewritten. Their old rows go with the
							// DELETE built from DeleteFields, which runs before these inserts.
							foreach (Field r_field in oldContact.Fields) {
								if (deleteOrAddFields == 0) {
									qFields.Add (FieldsColumns);
									qFields [qFields.Count - 1] = qFields [qFields.Count - 1] + " SELECT '" + ProgramManager.sqlCustomEscape (oldContact.ID) + "' AS contact_id," +
										"'" + ProgramManager.sqlCustomEscape (r_field.Type) + "' AS type," +
										"'" + ProgramManager.sqlCustomEscape (r_field.Label) + "' AS label," +
										"'" + ProgramManager.sqlCustomEscape (r_field.Data) + "' AS data";
								} else
									qFields [qFields.Count - 1] = qFields [qFields.Count - 1] + " UNION SELECT '" + ProgramManager.sqlCustomEscape (oldContact.ID) + "'," +
										"'" + ProgramManager.sqlCustomEscape (r_field.Type) + "'," +
										"'" + ProgramManager.sqlCustomEscape (r_field.Label) + "'," +
										"'" + ProgramManager.sqlCustomEscape (r_field.Data) + "'";
								deleteOrAddFields++;
								if (deleteOrAddFields > 300)
									deleteOrAddFields = 0;
							}

							// Uses deleteOrAdd, incremented only after this line, so the first ID
							// gets a leading space and later IDs a comma.
							DeleteFields = DeleteFields + (deleteOrAdd == 0 ? " " : ",") + "'" + ProgramManager.sqlCustomEscape (oldContact.ID) + "'";

							// Each pass that writes the own contact also starts a background
							// thread that re-downloads the advanced settings and refreshes the
							// settings page.
							if (oldContact.Extension == ProgramManager.Extension) {
								Thread ThrLoadSettings = ProgramManager.ThreadHandler.CreateThread (delegate {
									DownloadMyAdvancedSettings ();
									ProgramManager.PageSettings.UpdateMyContact();
								});
								ThrLoadSettings.Start ();
							}
							deleteOrAdd++;

							// Drives the countdown set up for large first loads; the text is shown
							// only while the remaining count is above zero.
							manyContacts--;
							if (manyContacts > 0)
								ProgramManager.MainHandler.SetLoadingScreen (manyContacts.ToString () + " " + ProgramManager.MainHandler.GetStringByKeyName ("contacts"));
						}
					}

				}

				// The pages reload the phone book after the in-memory changes and before the
				// database write.
				ProgramManager.PageExtensions.LoadPhoneBook ();
				SubscribeFactory.SendUnSubscriptions ();
				// assumption is that we always get both but if we just subscribe to all anyway..
				// this whole thing becomes confusing.
				if (type == ContactType.User || type == ContactType.All) {
					// A pending full re-subscribe is sent first. The subscriptions queued for new
					// contacts in this pass are then sent and cleared, so the next pass starts
					// with an empty queue.
					if (UsersNeedsSubscribing) {
						SubscribeAll (ContactType.User);
						UsersNeedsSubscribing = false;
					}
					UserSubscriptions.SendSubscriptions ();
					UserSubscriptions.ClearSubscriptionList ();
				}
				if (type == ContactType.Phonebook || type == ContactType.All) {
					if (PhoneBookNeedsSubscribing) {
						SubscribeAll (ContactType.Phonebook);
						PhoneBookNeedsSubscribing = false;
					}
					PhoneBookSubscriptions.SendSubscriptions ();
					PhoneBookSubscriptions.ClearSubscriptionList ();
				}
				//update users and phoneboolk last update info
				if (parsedLastUpdateInfoUser != null)
					qUsers.Add ("INSERT OR REPLACE INTO persistent_data (the_key, the_value) SELECT 'users_last_epoch' AS the_key, '" + 
						ProgramManager.sqlCustomEscape (ProgramManager.ParseJsonValue (parsedLastUpdateInfoUser ["time"])) + "' AS the_value UNION " + 
						"SELECT 'users_last_id', '" + ProgramManager.sqlCustomEscape (ProgramManager.ParseJsonValue (parsedLastUpdateInfoUser ["id"])) + "'");
				else if (parsedLastUpdateInfoPb != null)
					qPhonebook.Add ("INSERT OR REPLACE INTO persistent_data (the_key, the_value) SELECT 'phonebook_last_epoch' AS the_key, '" + 
						ProgramManager.sqlCustomEscape (ProgramManager.ParseJsonValue (parsedLastUpdateInfoPb ["time"])) + "' AS the_value UNION " + 
						"SELECT 'phonebook_last_id', '" + ProgramManager.sqlCustomEscape (ProgramManager.ParseJsonValue (parsedLastUpdateInfoPb ["id"])) + "'");

				// Inserted at index 0, so the DELETE runs before the new field rows. The
				// persistent_data marker appended just above is the last statement of its list:
				// users_last_* goes with the users when present, otherwise phonebook_last_* goes
				// with the phonebook.
				if (!string.IsNullOrEmpty(DeleteFields)) qFields.Insert(0, "DELETE FROM contact_fields WHERE contact_id IN (" + DeleteFields + ")");
				// Placed first in qUsers, so the old mappings of these extensions are gone before
				// qUtgon inserts the current ones, and a group the contact left does not survive.
				if (!string.IsNullOrEmpty (DeleteUsers)) qUsers.Insert (0, "DELETE FROM user_group_mappings WHERE extension IN (" + DeleteUsers + ")");
				// All lists run in one transaction on the caller's connection, in this order:
				// users, group mappings, phonebook, owned phonebook entries, fields. On failure
				// the whole batch is rolled back.
				SqliteTransaction dbtrans = db.BeginTransaction ();
				try {
					foreach (string q in qUsers) {
						using (SqliteCommand sqliteText1 = db.CreateCommand ()) {
							sqliteText1.Connection = db;
							sqliteText1.Transaction = dbtrans;
			
							sqliteText1.CommandText = q;
							Console.WriteLine (q);
							sqliteText1.ExecuteNonQuery ();
						}
					}

					foreach (string q in qUtgon) {
						using (SqliteCommand sqliteText1 = db.CreateCommand ()) {
							sqliteText1.Connection = db;
							sqliteText1.Transaction = dbtrans;
							sqliteText1.CommandText = q;
							sqliteText1.ExecuteNonQuery ();
						}
					}
					foreach (string q in qPhonebook) {
						using (SqliteCommand sqliteText1 = db.CreateCommand ()) {
							sqliteText1.Connection = db;
							sqliteText1.Transaction = dbtrans;
			
							sqliteText1.CommandText = q;
							Console.WriteLine (q);
							sqliteText1.ExecuteNonQuery ();
						}
					}
					foreach (string q in qPhonebookOwner) {
						using (SqliteCommand sqliteText1 = db.CreateCommand ()) {
							sqliteText1.Connection = db;
							sqliteText1.Transaction = dbtrans;

							sqliteText1.CommandText = q;
							Console.WriteLine (q);
							sqliteText1.ExecuteNonQuery ();
						}
					}
					foreach (string q in qFields) {
						using (SqliteCommand sqliteText1 = db.CreateCommand ()) {
							sqliteText1.Connection = db;
							sqliteText1.Transaction = dbtrans;
			
							sqliteText1.CommandText = q;
							Console.WriteLine (q);
							sqliteText1.ExecuteNonQuery ();
						}
					}
					dbtrans.Commit ();
				} catch (Exception ex) {
					ProgramManager.ReportException ("AlterContacts Commit", ex, true);
					try {
						dbtrans.Rollback ();
					} catch (Exception rbex) {
						ProgramManager.ReportException ("AlterContacts Rollback", rbex, true);
					}
				} finally {
					// The caller's connection is closed and disposed here, so it cannot be used
					// after AlterContacts returns.
					db.Close ();
					db.Dispose ();
				}
				// Hidden only if this pass showed the many-contacts countdown.
				if (showLoadingScreenMaxNumber)
					ProgramManager.MainHandler.HideLoadingScreen (true);
				if (usersChanged)
					ProgramManager.PageExtensions.SortUsersAbstract ();
				if (phonebookContactsChanged)
					ProgramManager.PageExtensions.SortPhonebookAbstract ();
				// optimized is true when DownloadContactsAndSubscribe sent a stored last_epoch.
				// The payload is then not treated as the full list, and nothing is removed.
				if (!optimized) {
					// removal of contacts                
					if (prevPbCount > 0 || prevUserCount > 0) {
						// Removal needs a non-empty list before the pass, at least one written
						// contact and a non-update pass. It runs on a new thread that waits for
						// WritingToContacts, released in this method's finally block.
						if (deleteOrAdd > 0 && !update) {
							Thread removeContacts = ProgramManager.ThreadHandler.CreateThread (delegate {
								CleanUpRemovedContacts (parsedContactInfo, type, prevPbCount, prevUserCount);
							});
							removeContacts.Start ();
						}
					}
				}
			}
			catch (Exception ex) {
				ProgramManager.ReportException ("AlterContacts", ex, true);
			}
			finally {
				Monitor.Exit (WritingToContacts);	
				db.Close ();
				db.Dispose ();
			}
		}

		/// <summary>
		/// Rights to contact.
		/// </summary>
		/// <returns><c>true</c>, if to contact was rightsed, <c>false</c> otherwise.</returns>
		/// <param name="c">C.</param>
		private bool RightsToContact(Contact c)
		{
			// Owned contacts (non-empty Owner) need phonebook_use_own and shared contacts (empty
			// Owner) need phonebook_view_pbx. E.g. a user with only phonebook_view_pbx sees shared
			// entries but not owned ones.
			return   (c.Owner != "" && ProgramManager.UserRights.GetRight(UserRights.Right.phonebook_use_own)) || 
                    (c.Owner == "" && ProgramManager.UserRights.GetRight(UserRights.Right.phonebook_view_pbx));
		}

		/// <summary>
		/// Removes unsued contacts from the database.
		/// </summary>
		/// <param name="parsedContactInfo">Parsed contact info.</param>
		/// <param name="type">Type.</param>
		/// <param name="prevPbCount">Previous pb count.</param>
		/// <param name="prevUserCount">Previous user count.</param>
		private void CleanUpRemovedContacts(JsonValue parsedContactInfo, ContactType type, int prevPbCount, int prevUserCount)
		{
			// Any contact of the given type whose ID is not a key of the payload is removed from
			// the list, the map, its cached photo, the page and the database.
			System.Console.WriteLine ("CleanUpRemovedContacts");
			List<Contact> removedContacts = new List<Contact> ();
			List<string> removedContactsQ = new List<string> ();
			string DeletePb = "";
			string DeleteAll = "";
			string DeleteUsers = "";
			int State1 = 0;
			int State2 = 0;
			int counter = 0;
			lock (WritingToContacts) {
				try {
					// Each section runs only for its own type and only when that list had entries
					// before the pass, so ContactType.All removes nothing here.
					if (prevPbCount > 0 && type == ContactType.Phonebook) {
						foreach (Contact c in PhonebookContacts.ToList()) {
							if (!parsedContactInfo.ContainsKey (c.ID)) {
								removedContacts.Add (c);
								PhonebookContacts.Remove (c);
								PhonebookContactsMap.Remove (c.ID);
								if (!string.IsNullOrEmpty (c.PhotoFileName))
									ProgramManager.MainHandler.DeleteImage (MainHandler.ImageFolder.phonebookphoto, c.PhotoFileName);
								// DeletePb and DeleteAll share the State1 separator counter, so
								// the user section below can keep appending to DeleteAll with
								// correct commas.
								DeletePb = DeletePb + (State1 == 0 ? "" : ",") + "'" + ProgramManager.sqlCustomEscape (c.ID) + "'";
								DeleteAll = DeleteAll + (State1 == 0 ? "" : ",") + "'" + ProgramManager.sqlCustomEscape (c.ID) + "'";
								State1++;
								counter++;
							}
						}
					}

					if (prevUserCount > 0 && type == ContactType.User) {
						foreach (Contact c in UserContacts.ToList()) {
							if (!parsedContactInfo.ContainsKey (c.ID)) {
								removedContacts.Add (c);
								UserContacts.Remove (c);
								UserContactsMap.Remove (c.ID);
								if (!string.IsNullOrEmpty (c.PhotoFileName))
									ProgramManager.MainHandler.DeleteImage (MainHandler.ImageFolder.userphoto, c.PhotoFileName);
								DeleteAll = DeleteAll + (State1 == 0 ? "" : ",") + "'" + ProgramManager.sqlCustomEscape (c.ID) + "'";
								// Users are deleted by extension in users and user_group_mappings,
								// but by contact ID in contact_fields.
								DeleteUsers = DeleteUsers + (State2 == 0 ? "" : ",") + "'" + ProgramManager.sqlCustomEscape (c.Extension) + "'";
								State2++;
								State1++;
							} else {
								Console.WriteLine ("User Match");
								Console.WriteLine (ProgramManager.ParseJsonValue(parsedContactInfo[c.ID]));
							}
						}
					}

					if (removedContacts.Count > 0) {
						System.Console.WriteLine ("removedContacts.Count " + removedContacts.Count.ToString());
						//Remove from UI lists
						ProgramManager.PageExtensions.ClearContacts (removedContacts);
						//Remove from DB
						if (!string.IsNullOrEmpty (DeleteAll)) removedContactsQ.Insert (0, "DELETE FROM contact_fields WHERE contact_id IN (" + DeleteAll + ")");
						// Because of the two Insert(0) calls, the final order is: mappings,
						// fields, users, phonebook. Each DELETE appears only when its ID list is
						// non-empty.
						if (!string.IsNullOrEmpty (DeleteUsers)) removedContactsQ.Insert (0, "DELETE FROM user_group_mappings WHERE extension IN (" + DeleteUsers + ")");
						if (!string.IsNullOrEmpty (DeleteUsers)) removedContactsQ.Add ("DELETE FROM users WHERE extension IN (" + DeleteUsers + ")");
						if (!string.IsNullOrEmpty (DeletePb)) removedContactsQ.Add ("DELETE FROM phonebook WHERE contact_id IN (" + DeletePb + ")");

						// All deletions run in one transaction; a failure rolls them back while
						// the in-memory removals stay.
						SqliteConnection sqliteCon = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
						sqliteCon.OpenAsync ();
						SqliteTransaction dbtrans = sqliteCon.BeginTransaction ();
						try {
							foreach (string q in removedContactsQ) {
								using (SqliteCommand sqliteText1 = sqliteCon.CreateCommand ()) {
									sqliteText1.Connection = sqliteCon;
									sqliteText1.Transaction = dbtrans;
			
									sqliteText1.CommandText = q;
									sqliteText1.ExecuteNonQuery ();
								}
							}
							dbtrans.Commit ();
						} catch (Exception ex) {
							ProgramManager.ReportException ("CleanUpRemovedContacts Commit", ex, true);
							try {
								dbtrans.Rollback ();
							} catch (Exception rbex) {
								ProgramManager.ReportException ("CleanUpRemovedContacts Rollback", rbex, true);
							}
						} finally {
							sqliteCon.Close ();
							sqliteCon.Dispose ();
						}
					}

				} catch(Exception ex) {
					ProgramManager.ReportException ("CleanUpRemovedContacts", ex, true);
				}
			}
		}

		/// <summary>
		/// Updates the contact. Should only be called if MyContact have been updated 
		/// </summary>
		/// <param name="json">JSON.</param>
		public void UpdateContact(string json, ContactType type = ContactType.User){
			// Requests the full current list for the type, without sync markers, and merges it
			// with update set to true. Known contacts are refreshed, unknown ones are only queued
			// for subscription, and nothing is removed.
			try {
				JsonValue GetContactResult = null;
				JsonValue parsedLastUpdateInfoUser = null;
				JsonValue parsedLastUpdateInfoPb = null;
				JsonValue parsedGetContactResult = null;
				if (type == ContactType.User) {
					// json is passed as the first argument of get_extension_info; the other two
					// arguments are empty.
					var GetContactRes = ProgramManager.WebService.get_extension_info (json, "", "");
					GetContactResult = JsonValue.Parse(GetContactRes);
					if (GetContactResult.ContainsKey ("last_update_info"))
						parsedLastUpdateInfoUser = JsonValue.Parse (ProgramManager.ParseJsonValue (GetContactResult ["last_update_info"]));
					
					System.Console.WriteLine ("User res: " + GetContactRes);
				} else if (type == ContactType.Phonebook) {
					string GetContactRes = "";
					// Private contacts are requested only with the phonebook_use_own right.
					if (ProgramManager.UserRights.GetRight (UserRights.Right.phonebook_use_own))
						GetContactRes = ProgramManager.WebService.get_phonebook_info ("", "", "{\"get_private_contacts\":\"true\"}");
					else
						GetContactRes = ProgramManager.WebService.get_phonebook_info ("", "", "");
					GetContactResult = JsonValue.Parse(GetContactRes);
					if (GetContactResult.ContainsKey ("last_update_info"))
						parsedLastUpdateInfoPb = JsonValue.Parse (ProgramManager.ParseJsonValue (GetContactResult ["last_update_info"]));
				}
				// Needs a "contacts" entry. For ContactType.All no request is made,
				// GetContactResult stays null, and this line throws into the catch.
				parsedGetContactResult = JsonValue.Parse(ProgramManager.ParseJsonValue (GetContactResult ["contacts"]));
				SqliteConnection sqliteCon = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
				sqliteCon.OpenAsync ();
				// AlterContacts takes over the connection and closes it.
				AlterContacts (parsedGetContactResult, type, sqliteCon, parsedLastUpdateInfoUser, parsedLastUpdateInfoPb, false, true);
			} catch(Exception ex) {
				ProgramManager.ReportException ("UpdateContact", ex, true);
			}	
		}

		/// <summary>
		/// Downloads the contacts, checks for last updated (optimization) and subscribes
		/// </summary>
		/// <returns><c>true</c>, if contacts and subscribe was downloaded, <c>false</c> otherwise.</returns>
		/// <param name="type">Type.</param>
		public bool DownloadContactsAndSubscribe(ContactType type)
		{
			bool success = false;
			// Created outside the try so the finally block can always close it, including on the
			// early returns.
			SqliteConnection sqliteCon = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
			try{
				System.Console.WriteLine("Downloading contact type: " + type.ToString());
				sqliteCon.OpenAsync();
				JsonValue result = null;
				JsonValue parsedLastUpdateInfoUser = null;
				JsonValue parsedLastUpdateInfoPb = null;
				JsonValue parsedGetContactResult = null;

				string last_epoch = "";
				string last_id = "";
				if (type == ContactType.User) {
                    // The stored markers are sent so the server can answer with the changes since
                    // the last download. On a first run, or after Reset, both are empty strings.
                    var lastUpdateVars = GetLastUpdatedVars(sqliteCon, "users");
                    last_epoch = lastUpdateVars.Item1;
                    last_id = lastUpdateVars.Item2;
					System.Console.WriteLine ("last_epoch " + last_epoch);
                    System.Console.WriteLine("last_id " + last_id);
					string get_extension_info = "{\"last_epoch\":\"" + last_epoch + "\",\"last_id\":\"" + last_id + "\"}";
					string GetContactRes = ProgramManager.WebService.get_extension_info ("","", get_extension_info);
					System.Console.WriteLine("Downloaded Contacts ------- ");
					System.Console.WriteLine(GetContactRes);
					result = JsonValue.Parse(GetContactRes);
					if (result.ContainsKey ("last_update_info"))
						parsedLastUpdateInfoUser = JsonValue.Parse (ProgramManager.ParseJsonValue (result ["last_update_info"]));
					System.Console.WriteLine ("User res: " + GetContactRes);
				} else if (type == ContactType.Phonebook) {
					// The phonebook is requested only with at least one phonebook right. Without
					// either right, result stays null and the method returns false below.
					if (ProgramManager.UserRights.GetRight (UserRights.Right.phonebook_use_own) || ProgramManager.UserRights.GetRight (UserRights.Right.phonebook_view_pbx)) {
                        var lastUpdateVars = GetLastUpdatedVars(sqliteCon, "phonebook");
                        last_epoch = lastUpdateVars.Item1;
                        last_id = lastUpdateVars.Item2;
						var GetContactRes = "";
						if (ProgramManager.UserRights.GetRight (UserRights.Right.phonebook_use_own))
							GetContactRes = ProgramManager.WebService.get_phonebook_info ("","", "{\"last_epoch\":\"" + last_epoch + "\",\"last_id\":\"" + last_id + "\",\"get_private_contacts\":\"true\"}");
						else
							GetContactRes = ProgramManager.WebService.get_phonebook_info ("","", "{\"last_epoch\":\"" + last_epoch + "\",\"last_id\":\"" + last_id + "\"}");
						result = JsonValue.Parse(GetContactRes);
						if (result.ContainsKey ("last_update_info"))
						    parsedLastUpdateInfoPb = JsonValue.Parse(ProgramManager.ParseJsonValue (result ["last_update_info"]));
					} 
				}else if(type == ContactType.All){
					System.Console.WriteLine("Download contacts the old way. Not supported and should not happen!") ;
					return false;
				}

				// No result or no "contacts" entry means there is nothing to apply, and the method
				// returns false.
				if(result == null || !result.ContainsKey("contacts")){
					//nothing changed
					return false;
				}
			
                // Changed rights lead to a scheduled full reload instead of a merge, and the
                // method reports success.
                if (result.ContainsKey("ext_rights_changed") && ProgramManager.ParseJsonValueToBool (result ["ext_rights_changed"])){
                    System.Console.WriteLine("ext_rights_changed");
                    ProgramManager.ThreadHandler.ScheduleReload (true);
                    return true;
                }
				// A reported change does a soft Reset, which clears only the sync markers.
				// last_epoch is then set to "0", so AlterContacts runs unoptimized and can detect
				// removed contacts.
				if (result.ContainsKey("exts_changed") && ProgramManager.ParseJsonValueToBool (result ["exts_changed"])) {
					System.Console.WriteLine ("exts_changed");
					Reset (true, type, false, false);
					last_epoch = "0";
				} else if (result.ContainsKey("pb_changed") && ProgramManager.ParseJsonValueToBool (result ["pb_changed"])) {
					System.Console.WriteLine ("pb_changed");
					Reset (true, type, false, false);
					last_epoch = "0";
				}
				parsedGetContactResult = JsonValue.Parse(ProgramManager.ParseJsonValue(result ["contacts"]));
				System.Console.WriteLine("last_epoch " + last_epoch);
				// optimized is true only for a non-empty epoch other than "0". Example: "" or "0"
				// give false and "12345" gives true.
				AlterContacts (parsedGetContactResult, type, sqliteCon, parsedLastUpdateInfoUser, parsedLastUpdateInfoPb, (!string.IsNullOrEmpty(last_epoch) && last_epoch!="0"), false);
				if (type == ContactType.User)
					System.Console.WriteLine ("All users are downloaded and sorted!");
				else if (type == ContactType.Phonebook)
					System.Console.WriteLine ("All pbx phonebook contacts are downloaded and sorted!");
				else if (type == ContactType.All)
					System.Console.WriteLine ("All contacts are downloaded and sorted!");

				//First time advanced settings are fetched are in the AlterContact function
				ProgramManager.ContactHandler.ShowProfileChangeInfo = true;
				System.Console.WriteLine ("Downloadong " + type.ToString() + " finnished");
				// Set after AlterContacts returns, even if AlterContacts reported an error of its
				// own.
				success = true;
				
			}catch (Exception ex) {
				success = false;
				ProgramManager.ReportException ("DownloadContactsAndSubscribe", ex, true);
			} finally {
				sqliteCon.Close ();
				sqliteCon.Dispose ();
			}
			return success;
		}

		public void LoadSavedContactsFromDB(ContactType type)
		{
			System.Console.WriteLine ("Loading contacts from Database!");
			// The lock is taken before the connection opens and released in the finally block
			// together with closing it.
			Monitor.Enter (WritingToContacts);
			string currentContact;
			SqliteConnection db = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
			db.OpenAsync ();
			try {
				// Group mappings are read first into an extension-to-group-IDs map, so each user
				// gets its GroupsID while it is built.
				Dictionary<string, List<string>> groupsExt_map = new Dictionary<string, List<string>> ();
				if (type == ContactType.All || type == ContactType.User) {
					using (SqliteCommand dbcmd = db.CreateCommand()) {
						dbcmd.CommandText = "SELECT * from user_group_mappings";
						SqliteDataReader reader = dbcmd.ExecuteReader ();
						while (reader.Read()) {
							string ext = reader["extension"].ToString();
							if (!groupsExt_map.ContainsKey(ext))
								groupsExt_map.Add(ext, new List<string>{reader["group_id"].ToString()});
							else 
								groupsExt_map [ext].Add (reader ["group_id"].ToString ());
						}
					}
				}
					
				Dictionary<string, List<Field>> field_map = new Dictionary<string, List<Field>> ();
				using (SqliteCommand dbcmd = db.CreateCommand()) {
					// For All every field row is read; the two narrower queries select by ID
					// prefix for a single type.
					dbcmd.CommandText = "SELECT * from contact_fields ORDER BY name";
					if (type == ContactType.User)
						dbcmd.CommandText = "SELECT * from contact_fields WHERE contact_id LIKE 'extension%'";
					else if (type == ContactType.Phonebook)
						dbcmd.CommandText = "SELECT * from contact_fields WHERE contact_id LIKE 'phonebook%'";
					SqliteDataReader reader = dbcmd.ExecuteReader ();
					while (reader.Read()) {
						string contact_id = reader["contact_id"].ToString ();
						Field f = new Field (reader ["type"].ToString (), reader ["label"].ToString (), reader ["data"].ToString ());
						if (!field_map.ContainsKey (contact_id))
							field_map.Add (contact_id, new List<Field>{ f });
						else 
							field_map [contact_id].Add (f);
					}
				}
				//Create the users and phonebook contacts!
				if (type == ContactType.All || type == ContactType.User) {
					using (SqliteCommand dbcmd = db.CreateCommand()) {
						// Offline users sort last and the rest by name, so the contacts reach the
						// page already in display order.
						dbcmd.CommandText = "SELECT * from users ORDER BY CASE status WHEN 'offline' THEN 1 ELSE 0 END, name";
						SqliteDataReader reader = dbcmd.ExecuteReader ();
						int currentI = 0;
						while (reader.Read()) {
							try {
								string ext = reader ["extension"].ToString ();
								currentContact = "extension_" + ext;
								Contact c;
								// The own extension reuses MyContact, so it is the object added to
								// UserContacts and the map.
								if (ext == ProgramManager.Extension)
									c = MyContact;
								else
									c = new Contact ("extension_" + reader ["extension"].ToString ());
								c.Extension = reader ["extension"].ToString ();
								// Like the other flags here, favorite is true only when the column
								// unboxes as an int equal to 1.
								c.Favorite = reader["favorite"] as int? == 1 ? true : false;
								c.Name = reader ["name"].ToString ();
								c.Notice = reader ["notice"].ToString ();
								c.StatusRaw = reader ["statusraw"].ToString ();
								c.Status = reader ["status"].ToString ();
								c.StatusText = reader ["statustext"].ToString ();
								c.ForwardNumber = reader ["forwardnumber"].ToString ();
								c.LastForward = reader ["lastforward"].ToString ();
								c.ReturnTime = reader ["returntime"].ToString ();
								if (reader["return_time_epoch"] != null)
									c.ReturnTimeEpoch = reader ["return_time_epoch"].ToString();
								// Runs after ReturnTime and the optional ReturnTimeEpoch are both
								// set.
								c.ConvertReturnTime ();
								c.DeviceProfile = reader ["deviceprofile"].ToString ();
								c.PhotoFileName = reader ["photo_filename"].ToString ();
								int res = 0;
								// A value that does not parse as int gives 0 parked calls.
								c.ParkedCalls = int.TryParse (reader ["parkedcalls"].ToString (), out res) ? res : 0;
								c.VoiceMail = reader ["voicemail"] as int? == 1 ? true : false;
								c.FollowPBXStatus = reader ["followpbx"] as int? == 1 ? true : false;
								c.SettingsProfile = reader ["settings_profile"].ToString ();
								c.ProfileName = reader ["profile_name"].ToString ();

								UserContacts.Add (c);
								UserContactsMap [c.ID] = c;
								if (groupsExt_map.ContainsKey(c.Extension))
									c.GroupsID = groupsExt_map[c.Extension];

								if (field_map.ContainsKey (currentContact))
									c.Fields = field_map [currentContact];
								c.Init = true;
							
								ProgramManager.PageExtensions.AddContact(c);
								// Queued only. The queue is sent at the end of the next
								// AlterContacts pass for users.
								UserSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.contact_update, c.ID);
								// For the own contact, a background thread loads the saved
								// advanced settings and refreshes the settings page.
								if (ext == ProgramManager.Extension) {
									Thread ThrLoadSettings = ProgramManager.ThreadHandler.CreateThread (delegate {
										LoadSavedMyAdvancedSettings ();
										ProgramManager.PageSettings.UpdateMyContact();
									});
									ThrLoadSettings.Start ();
								}
								currentI++;
							} catch (SqliteException ex) {
								ProgramManager.ReportException ("LoadSavedContactsFromDB", ex, true);
							}
						}
					}
				}
				if (type == ContactType.All || type == ContactType.Phonebook) {
				  	using (SqliteCommand dbcmd = db.CreateCommand()) {
						dbcmd.CommandText = "SELECT * from phonebook ORDER BY name ASC";
						SqliteDataReader reader = dbcmd.ExecuteReader ();
						while (reader.Read ()) {
							try {
								// The ID is rebuilt as "phonebook_" plus the stored id; e.g.
								// stored id 42 gives "phonebook_42".
								currentContact = "phonebook_" + reader ["id"].ToString ();
								Contact c = new Contact (currentContact);
								if (reader ["owner"] != null)
									c.Owner = reader ["owner"].ToString ();
								c.Extension = reader ["extension"].ToString ();
								c.Name = reader ["name"].ToString ();
								c.PhotoFileName = reader ["photo_filename"].ToString ();

								PhonebookContacts.Add (c);
								// Dictionary.Add throws on an ID already in the map, so this
								// expects an empty phonebook map, as after Reset.
								PhonebookContactsMap.Add (c.ID, c);

								if (field_map.ContainsKey (currentContact))
									c.Fields = field_map [currentContact];
								c.Init = true;

								ProgramManager.PageExtensions.AddContact(c);
								// Queued only; sent by the next phonebook pass of AlterContacts.
								PhoneBookSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.contact_update, c.ID);
							} catch (SqliteException ex) {
								ProgramManager.ReportException ("LoadSavedContactsFromDB", ex, true);
							}
						}
					}
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("LoadSavedContactsFromDB", ex, true);
			} finally {
				Monitor.Exit (WritingToContacts);
				db.Close ();
				db.Dispose ();
				System.Console.WriteLine ("LoadSavedContactsFromDB released database");
			}
			// Runs after the lock is released and the connection closed, even when loading failed
			// partway.
			ProgramManager.PageExtensions.LoadPhoneBook ();
			System.Console.WriteLine ("All contacts are downloaded and sorted!");
		}

		public void SubscribeAll(ContactType type)
		{
			System.Console.WriteLine ("SubScribeAll " + type.ToString());
			// A fresh factory holds one subscription per contact; ToList snapshots the lists, and
			// everything is sent in one call.
			SubscriptionFactory subscribeFactory = new SubscriptionFactory ();
			if (type == ContactType.All || type == ContactType.User) {
				foreach (Contact c in UserContacts.ToList()) {
					subscribeFactory.CreateSubscription (SubscriptionFactory.EventTypes.contact_update, c.ID);
				}
			}
			if (type == ContactType.All || type == ContactType.Phonebook) {
				foreach (Contact c in PhonebookContacts.ToList()) {
					subscribeFactory.CreateSubscription (SubscriptionFactory.EventTypes.contact_update, c.ID);
				}
			}
			subscribeFactory.SendSubscriptions ();
		}

		/// <summary>
		/// Saves the Statuses to XML
		/// </summary>
		/// <param name="value">Value.</param>
		public void SaveStatusesFromJSON(JsonValue value)
		{
			lock (ProgramManager.WritingSettings) {
				try {
					// The whole Statuses element is replaced, so statuses missing from the new
					// payload disappear.
					if (ProgramManager.SettingsXML.HasElement ("Statuses")) {
						ProgramManager.SettingsXML.Element ("Statuses").Remove ();
					}
					XMLElement xmlStatusesElement = new XMLElement("Statuses");
					int st = 0;
					foreach (JsonValue row in value) {
						XMLElement xmlStatusElement = new XMLElement ("Status");
						// A "forward" status is inserted after the first entry. Example: [a, b, c]
						// becomes a, forward, b, c; a single entry gets no forward status.
						if (st == 1) {
							XMLElement xmlStatusElementForward = new XMLElement ("Status");
							xmlStatusElementForward.AddAttribute ("key", "forward");
							xmlStatusElementForward.AddAttribute ("value", ProgramManager.MainHandler.GetStringByKeyName("forwarding"));
							xmlStatusesElement.AddElement (xmlStatusElementForward);
						}
						xmlStatusElement.AddAttribute ("key", ProgramManager.ParseJsonValue(row ["key"]));
						xmlStatusElement.AddAttribute ("value", ProgramManager.ParseJsonValue(row ["value"]));
						xmlStatusesElement.AddElement (xmlStatusElement);
						st++;
					}
					ProgramManager.SettingsXML.AddElement(xmlStatusesElement);
					ProgramManager.SettingsXML.Save (ProgramManager.FileSettingsXMLPath);
					// The settings page is refreshed only after the file has been saved.
					ProgramManager.PageSettings.UpdateSettingsStatuses ();
				} catch (Exception ex) {
					ProgramManager.ReportException ("SaveStatusesFromJSON", ex, true);
					// Besides the report, the user gets an error message, because the statuses
					// could not be stored.
					ProgramManager.MainHandler.ShowErrorMessage ("SaveStatusesFromJSON to XML Failed", "Try restarting the application and contact technical support");
				}
			}
		}

		/// <summary>
		/// Saves the Statuses mappings to XML
		/// </summary>
		/// <param name="value">Value.</param>
		public void SaveStatusMappingsFromJSON(JsonValue value)
		{
			lock (ProgramManager.WritingSettings) {
				try {
					if (ProgramManager.SettingsXML.HasElement ("StatusMappings")) {
						ProgramManager.SettingsXML.Element ("StatusMappings").Remove ();
					}
					XMLElement xmlStatusMappingsElement = new XMLElement("StatusMappings");
					// The mappings are stored as a single attribute holding the JSON text, not as
					// child elements.
					xmlStatusMappingsElement.AddAttribute ("json", value.ToString());
					ProgramManager.SettingsXML.AddElement(xmlStatusMappingsElement);
					ProgramManager.SettingsXML.Save (ProgramManager.FileSettingsXMLPath);
					ProgramManager.PageSettings.UpdateSettingsStatusMappings (value);
					System.Console.WriteLine ("SaveStatusMappingsFromJSON");
					System.Console.WriteLine (value.ToString ());
				} catch (Exception ex) {
					ProgramManager.ReportException ("SaveStatusMappingsFromJSON", ex, true);
					ProgramManager.MainHandler.ShowErrorMessage ("SaveStatusMappingsFromJSON to XML Failed", "Try restarting the application and contact technical support");
				}
			}
		}

		public void SortContacts (ContactSortTypes type)
		{
		}

		/// <summary>
		/// WARNING: Deprecated.
		/// </summary>
		/// <returns>The search.</returns>
		/// <param name="search">Search.</param>
		/// <param name="type">Type.</param>
		/// <param name="limit">Limit.</param>
		public Dictionary<string, string> LocalSearch(string search, ContactType type, int limit = 20){
			// Checks each contact for a case-insensitive prefix match, in the current culture, in
			// this order: extension, any number, name, then field data. The result maps contact ID
			// to the kind of the first match.
			List<Contact> searches = new List<Contact>();
			if(type == ContactType.All){
				searches = new List<Contact> (UserContacts.Count + PhonebookContacts.Count);
				searches.AddRange(UserContacts);
				searches.AddRange(PhonebookContacts);
			}else if(type == ContactType.User){
				searches.AddRange(UserContacts);
			}else if(type == ContactType.Phonebook){
				searches.AddRange(PhonebookContacts);
			}
			Dictionary<string, string> matches = new Dictionary<string, string>(); //list of contact ID's that have matches

			int levelOfMatchFound = 0;
			int checkedContacts = 0;
			foreach(Contact c in searches){
				if (c != null) {
					bool matched = false;
					//Extension
					if(c.Extension != null && c.Extension.StartsWith(search, StringComparison.CurrentCultureIgnoreCase)){
						matches.Add(c.ID, "extension");
						matched = true;
						levelOfMatchFound++;
					}
					//Numbers
					if (!matched) {
						// Numbers are checked only when the extension did not match; the first
						// matching number is enough.
						List<string> numbers = c.GetAllNumbers();
						foreach(string number in numbers){
							if(number.StartsWith(search, StringComparison.CurrentCultureIgnoreCase)){
								matches.Add(c.ID, "number");
								matched = true;
								levelOfMatchFound++;
								break;
							}
						}
					}
					//Name
					if(!matched)
					if(c.Name != null && c.NameMatchesSearch(search)){
						matches.Add(c.ID, "name");
						levelOfMatchFound++;
						matched = true;
					}

					//Field
					if (!matched && c.Fields.Count > 0) {
						List<Field> fields;
						lock (c.Fields) {
							// The fields are copied under a lock on the contact's own list, so the
							// loop works on a snapshot.
							fields = c.Fields.ToList ();
						}
						foreach (Field f in fields) {
							if (f.Data.StartsWith (search, StringComparison.CurrentCultureIgnoreCase)) {
								if (matched) {
									// Reached when a second field of the same contact matches; the
									// value is already "field", so the entry stays the same.
									matches [c.ID] = "field"; // if the id is already in matches it will replace it to be field match.
								}
								else{
									matches.Add(c.ID, "field");
									levelOfMatchFound++;
								}
								matched = true;
							}
							checkedContacts++;
						}
					}
					// Checked after each contact. Example: with limit 20 the search stops as soon
					// as 20 contacts have matched.
					if(levelOfMatchFound > limit - 1){
						break;
					}
				}
			}
			return matches;
		}

		/// <summary>
		/// Matchs the number in all contacts and returns the first object
		/// </summary>
		/// <returns>The number.</returns>
		/// <param name="number">Number.</param>
		public Contact MatchNumber(string number)
		{	
			try {
				List<Contact> searches = new List<Contact> ();
				// Users come before phonebook contacts, so a number shared by both resolves to the
				// user.
				searches = new List<Contact> (UserContacts.Count + PhonebookContacts.Count);
				searches.AddRange (UserContacts);
				searches.AddRange (PhonebookContacts);
				foreach (Contact c in searches) {
					if (c != null) {
						//Extension
						if (c.Extension != null && c.Extension == number) {
							return c;
						}
						//Numbers
						string num = c.GetFirstNumber();
						if (num == number) {
							return c;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException ("MatchNumber", ex, true);
			}
			return null;
		}
		public Contact GetContactWithPhoto(string fileName)
		{
			SqliteConnection db = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
			Contact c = null;
			try {
				db.OpenAsync ();
				using (SqliteCommand dbcmd = db.CreateCommand()) {
					// The type column tells which map to search, and @fileName is bound as a
					// parameter. Only the first row is used.
					dbcmd.CommandText = "SELECT contact_id, 'extension' AS type FROM users WHERE photo_filename = @fileName UNION SELECT contact_id, 'phonebook' AS type FROM phonebook WHERE photo_filename = @fileName";
					dbcmd.Parameters.AddWithValue ("@fileName", fileName);
					SqliteDataReader reader = dbcmd.ExecuteReader ();
					if (reader.Read()) {
						try {
							string type = reader["type"].ToString();
							string contact_id = reader["contact_id"].ToString();
							// The contact is returned only if it is also loaded in memory;
							// otherwise c stays null.
							if (type == "extension")
								UserContactsMap.TryGetValue(contact_id, out c);
							else if (type == "phonebook")
								PhonebookContactsMap.TryGetValue(contact_id, out c);
						} catch (SqliteException ex) {
							ProgramManager.ReportException ("LoadSavedContactsFromDB", ex, true);
						}
					}
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("GetContactWithPhoto", ex, true);
			} finally {
				db.Close ();
				db.Dispose ();
			}
			return c;
		}
		public static string GetUserValueFromDB(string extension, string column)
		{
			// A column name cannot be a SQL parameter, so it is concatenated and must be letters,
			// digits or underscores. Anything else, or null, returns null without a query.
			if (column == null || !Regex.IsMatch (column, "^[A-Za-z0-9_]+$"))
				return null;
			SqliteConnection db = new SqliteConnection ("Data Source=" + ProgramManager.dbPath);
			string value = null;
			try {
				db.OpenAsync ();
				using (SqliteCommand dbcmd = db.CreateCommand ()) {
					// The extension, unlike the column, is bound as a parameter.
					dbcmd.CommandText = "SELECT " + column + " FROM users WHERE extension = @extension";
					dbcmd.Parameters.AddWithValue ("@extension", extension);
					SqliteDataReader reader = dbcmd.ExecuteReader ();
					if (reader.Read ()) {
						try {
							value = reader [column].ToString ();
						} catch (SqliteException ex) {
							ProgramManager.ReportException ("GetUserValueFromDB", ex, true);
						}
					}
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("GetUserValueFromDB", ex, true);
			} finally {
				db.Close ();
				db.Dispose ();
			}
			// Null when the column was rejected, no user row matched or the read failed.
			return value;
		}
		/// <summary>
		/// Gets a contact based on number. Usually shown at incoming call.
		/// </summary>
		/// <param name="number">Number.</param>
		public void GetContactByNumber(string number, out Contact contact, out PhoneContact phoneContact)
		{
			// Both outputs start as null and at most one is set: a matching internal contact wins,
			// and the phone book is searched only when none matched.
			contact = null;
			phoneContact = null;
			try {
				Contact contact1 = MatchNumber (number);
				if (contact1 != null){
					contact = contact1;
				}
				else {
					phoneContact = GetPhoneContactByNumber (number, ProgramManager.MainHandler.GetCountryCode());
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("GetUserValueFromDB", ex, true);
			}
		}
			
		/// <summary>
		/// Gets a phone contact with a request. This will add the request to a queue and run the event listener on completion.
		/// </summary>
		/// <returns>The name by number request.</returns>
		/// <param name="number">Number.</param>
		/// <param name="contactRequestCallback">Event listener.</param>
		public CancelPhoneContactRequest GetPhoneContactByNumberRequest(string number, PhoneContactRequestCallback contactRequestCallback)
		{
			// The lookup is deferred in a lambda. The number is captured now, but the country code
			// is read only when the queued lookup runs.
			ContactRequest cr = new ContactRequest (new LookupContact (() => {
				return GetPhoneContactByNumber (number, ProgramManager.MainHandler.GetCountryCode ());
			}), contactRequestCallback);
			// The queue is a BlockingCollection over a ConcurrentStack, so the most recently added
			// request is taken first.
			PhoneContactByNumberRequests.Add (cr);
			// The returned object lets the caller cancel the queued request.
			return cr.GetCancelContactRequestObject ();
		}
		/// <summary>
		/// Queue used for all phonecontact lookup requests.
		/// </summary>
		private static BlockingCollection<ContactRequest> PhoneContactByNumberRequests = new BlockingCollection<ContactRequest>(new ConcurrentStack<ContactRequest>());

		public string[] CreateStatusArray (JsonValue StatusMappingsJson, List<KeyValuePair<string, string>> StatusMappings) 
		{
			try {
				{
					int st = 0;
					// With JSON given, StatusMappings is rebuilt under a lock on the list; with
					// null, the existing entries are converted as they are.
					if (StatusMappingsJson != null)
					{
						lock (StatusMappings) {
							StatusMappings.Clear ();
							foreach (JsonValue statusMappingValue in StatusMappingsJson)
							{
								// A "forward" entry is inserted after the first mapping. Example:
								// mappings x and y give x, forward, y.
								if (st == 1)
								{
									StatusMappings.Add (new KeyValuePair<string, string> ("forward", ProgramManager.MainHandler.GetStringByKeyName ("forwarding")));
								}
								StatusMapping Mapping = new StatusMapping(statusMappingValue);
								// The key joins StatusId and ParsedProfile with an underscore; the
								// value is the text shown to the user.
								StatusMappings.Add (new KeyValuePair<string, string> (Mapping.StatusId + "_" + Mapping.ParsedProfile, Mapping.MappingDescription));
								st++;
							}
						}
					}
					
					// The array keeps the list order and holds only the display texts, e.g. three
					// entries give three strings.
					string[] statuses = new string[StatusMappings.Count];
					st = 0; /* <- reset this variable and use it to add states to the array */
					foreach(KeyValuePair<string,string> valuePair in StatusMappings)
					{
						statuses[st] = valuePair.Value;
						st++;
					}
					
					return statuses;
				}
			} catch (Exception ex) {
				ProgramManager.ReportException ("CreateStatusArray", ex, true);
			}
			// Null only when building the array threw.
			return null;
		}
		
		public void LoadStatusMappings(Contact contact, System.Action loaded)
		{
		}
	}
}
