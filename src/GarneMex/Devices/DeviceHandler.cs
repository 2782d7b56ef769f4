/*
 * Keeps the client's devices and device profiles in lists and key-indexed maps, merges server JSON
 * into them, mirrors devices into a SQLite devices table, and manages update subscriptions for
 * each entry. AlterDevices is the single merge path: a full download passes cleanup and creates
 * new entries, while per-item refreshes pass update and only touch entries already known.
 * AlterDevices, LoadSavedDevicesFromDB and Reset hold the WritingDevices monitor while they change
 * the collections. It also tracks the active profile, which follows the user's own contact, and a
 * queue-to-profile map fetched asynchronously from the web service.
 */
using System.Collections.Generic;
using System.Json;
using System.Net;
using System;
using Mono.Data.Sqlite;
using System.Linq;
using System.Threading;
using GarneMex.Calls;
using GarneMex.Queues;

namespace GarneMex.Devices
{
	public abstract class DeviceHandler
	{
		/// <summary>
		/// Devices and DevicesMap hold the same objects; the map key is Type_Id, and AddDevice and
		/// RemoveDevice keep the two in step.
		/// </summary>
		public List<Device> Devices = new List<Device>();
		public Dictionary<string, Device> DevicesMap = new Dictionary<string, Device>();

		/// <summary>
		/// Profiles are keyed by Id alone, for global and custom profiles alike.
		/// </summary>
		public List<DeviceProfile> DeviceProfiles = new List<DeviceProfile>();
		public Dictionary<string, DeviceProfile> DeviceProfilesMap = new Dictionary<string, DeviceProfile>();

		/// <summary>
		/// Replaced with a new dictionary on each update rather than edited in place.
		/// </summary>
		public Dictionary<Queue, DeviceProfile> DeviceProfileQueueMappings = new Dictionary<Queue, DeviceProfile>();

		/// <summary>
		/// Monitor.Enter is reentrant, so Reset can call into AlterDevices on the same thread while
		/// it already holds this object.
		/// </summary>
		public readonly object WritingDevices = new object();


		/// <summary>
		/// When true, the next AlterDevices subscribes to every device and profile at once instead
		/// of sending only the queued subscriptions, then clears the flag.
		/// </summary>
		public bool DevicesNeedsSubscribing = false;
		/// <summary>
		/// Collects device_update subscriptions from LoadSavedDevicesFromDB and full downloads
		/// until AlterDevices sends and clears them.
		/// </summary>
		private SubscriptionFactory deviceSubscriptions = new SubscriptionFactory ();

		private string activeProfile = "";
		public string ActiveProfile
		{
			get {
				return activeProfile;
			}
			// An id not in DeviceProfilesMap is ignored and leaves the current profile as it is.
			// Setting the same id again does nothing. A change invalidates both the old and new
			// profile and switches the page; with no previous profile (e.g. after a hard Reset)
			// only the new one is invalidated.
			set {
				DeviceProfile lastProfile;
				bool hadLastProfile = DeviceProfilesMap.TryGetValue(activeProfile, out lastProfile);
				if (DeviceProfilesMap.ContainsKey (value)) {
					DeviceProfile profile = DeviceProfilesMap [value];
					this.activeProfile = value;
					if (hadLastProfile) {
						if (profile.Id != lastProfile.Id) {
							lastProfile.Invalidate ();
							profile.Invalidate ();
							ProgramManager.PageDevices.ChangeToDeviceProfile (profile);
						}
					} else {
						profile.Invalidate ();
						ProgramManager.PageDevices.ChangeToDeviceProfile (profile);
					}
				}
			}
		}

		public void Init(){
			// Re-applies the active profile whenever the user's own contact changes, because that
			// contact names the profile.
			ProgramManager.ContactHandler.MyContact.InvalidateEvent += (EventArgs args) => {
				ActiveProfile = ProgramManager.ContactHandler.MyContact.DeviceProfile;
			};
			InitAbstract ();
		}

		public abstract void InitAbstract();

		/// <summary>
		/// Full sync: the terminalrouting right is sent with the request, and the result is merged
		/// with cleanup on; any exception is reported and yields false.
		/// </summary>
		public bool DownloadDevicesAndSubscribe(){
			bool success = false;
			try {
				Console.WriteLine("DownloadDevicesAndSubscribe");
				string res = ProgramManager.WebService.get_devices(ProgramManager.Extension, "", ProgramManager.UserRights.GetRight(UserRights.Right.terminalrouting), "");
				this.AlterDevices(res, true, false);
				success = true;
			} catch (WebException e) {
				success = false;
				ProgramManager.ReportException ("DownloadDevicesAndSubscribe", e, true);
			} catch (Exception e) {
				success = false;
				ProgramManager.ReportException ("DownloadDevicesAndSubscribe", e, true);
			}
			return success;
		}
		
		/// <summary>
		/// With cleanup, devices and profiles absent from res are removed. With update, res answers
		/// a refresh, so unknown ids are not added but collected and unsubscribed at the end.
		/// Devices and profiles are each processed only if their key is present in res.
		/// </summary>
		public void AlterDevices(string res, bool cleanup, bool update){
			Monitor.Enter (WritingDevices);
			try{
				SubscriptionFactory missingSubscriptions = new SubscriptionFactory();
				SubscriptionFactory profileSubscriptions = new SubscriptionFactory();

				JsonValue js = JsonValue.Parse (res);
				// The connection is opened even when res has no devices key, and the finally below
				// closes it.
				SqliteConnection dbcon = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
				try {
					dbcon.OpenAsync ();

					List<string> sqlQueries = new List<string> ();

					if (js.ContainsKey ("devices")) {
						// The devices value is itself JSON text, so it is parsed a second time.
						JsonValue devicesJson = JsonValue.Parse (ProgramManager.ParseJsonValue (js ["devices"]));
						List<string> existing = new List<string> ();
						foreach (JsonValue devj in devicesJson) {
							Device info;
							// Same Type_Id key as Device.Key(); every listed key goes into
							// existing for the cleanup step.
							string tKey = (string)devj ["type"] + "_" + (string)devj ["id"];
							existing.Add (tKey);
							if (!DevicesMap.TryGetValue (tKey, out info)) {
								// In update mode an unknown device is skipped, so no SQL row is
								// written for it.
								if (update) {
									missingSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.device_update, tKey);
									Console.WriteLine ("Subscribing on missing device. Happens when rights to users change!");
									continue;
								} else {
									// New devices are subscribed through the shared factory, which
									// is sent near the end of this method.
									info = new Device (devj);
									this.deviceSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.device_update, tKey);
									AddDevice (info);
								}
							} else {
								info.UpdateInfo (devj);
							}
							// The row is built from the merged Device object rather than from
							// devj, so it holds the stored fields even when SetInfo skipped
							// unchanged JSON.
							string sql = "INSERT OR REPLACE INTO devices (id, type, description, number, name, connection_status, is_webrtc, useragent, type_in_profiles) ";
							sql += "SELECT '" + ProgramManager.sqlCustomEscape (info.Id) + "'," +
								"'" + ProgramManager.sqlCustomEscape (info.Type) + "'," +
								"'" + ProgramManager.sqlCustomEscape (info.Description) + "'," +
								"'" + ProgramManager.sqlCustomEscape (info.Number) + "'," +
								"'" + ProgramManager.sqlCustomEscape (info.Name) + "'," +
								"'" + ProgramManager.sqlCustomEscape (info.ConnectionStatus) + "'," +
								"'" + (info.IsWebrtc ? "yes" : "no") + "'," +
								"'" + ProgramManager.sqlCustomEscape (info.UserAgent) + "'," +
								"'" + ProgramManager.sqlCustomEscape (info.TypeInProfiles) + "'";
							sqlQueries.Add (sql);
						}
						if (cleanup) {
							// Iterates a copy because RemoveDevice changes Devices; each removed
							// device also queues a DELETE for its row.
							foreach (Device contact in this.Devices.ToList ()) {
								string tKey = contact.Key ();
								if (!existing.Contains (tKey)) {
									this.RemoveDevice (contact);
									string sql = "DELETE FROM devices WHERE id = '" + ProgramManager.sqlCustomEscape (contact.Id) + "' AND type = '" + ProgramManager.sqlCustomEscape (contact.Type) + "'";
									sqlQueries.Add (sql);
								}
							}
						}

						// Only after a full download: a pickup device whose key has vanished is
						// cleared, and then the first device of type "me" in list order is chosen.
						if (!update) {
							if (ProgramManager.CallHandler.PickupDevice != null && !DevicesMap.ContainsKey (ProgramManager.CallHandler.PickupDevice)) {
								ProgramManager.CallHandler.PickupDevice = null;
							}
							if (ProgramManager.CallHandler.PickupDevice == null) {
								var allDevices = this.Devices.ToList ();
								foreach (Device dev in allDevices) {
									if (dev.Type == "me") {
										ProgramManager.PageSettings.ChangePickupDevice (dev.Key ());
										break;
									}
								}
							}
							ProgramManager.PageSettings.UpdateSettingsApplication();
						}

						// All queued writes run in one transaction; on failure it is rolled back,
						// so the table keeps its previous rows while the in-memory collections
						// already hold the new state.
						SqliteTransaction transaction = dbcon.BeginTransaction ();
						try {
							foreach (string sql in sqlQueries) {
								using (SqliteCommand dbcmd = dbcon.CreateCommand ()) {
									dbcmd.Connection = dbcon;
									dbcmd.Transaction = transaction;
									dbcmd.CommandText = sql;
									Console.WriteLine (sql);
									dbcmd.ExecuteNonQuery ();
								}
							}
							transaction.Commit ();
						} catch (Exception ex) {
							ProgramManager.ReportException ("AlterDevices Commit", ex, true);
							try {
								transaction.Rollback ();
							} catch (Exception exe) {
								ProgramManager.ReportException ("AlterDevices Rollback", exe, true);
							}
						}
					}
				} catch (Exception ex) {
					ProgramManager.ReportException ("AlterDevices json devices", ex, true);
				} finally {
					dbcon.Close ();
					dbcon.Dispose ();
				}

				// Profiles are merged after the database block, whose exceptions are caught there,
				// so a database failure does not stop them.
				if (js.ContainsKey ("profiles")) {
					JsonValue profilesJson = JsonValue.Parse (ProgramManager.ParseJsonValue (js ["profiles"]));
					// Shared by the global and custom lists, so cleanup keeps any id seen in
					// either.
					List<string> existing = new List<string> ();

					// Global profiles come first because each custom profile looks up its fallback
					// in DeviceProfilesMap while it is parsed.
					if (profilesJson.ContainsKey ("global")) {
						JsonValue profiles = JsonValue.Parse (ProgramManager.ParseJsonValue (profilesJson ["global"]));
						foreach (JsonValue prof in profiles) {
							DeviceProfile info;
							string tKey = ProgramManager.ParseJsonValue (prof ["id"]);
							existing.Add (tKey);
							if (!DeviceProfilesMap.TryGetValue (tKey, out info)) {
								if (update) {
									missingSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.device_profile_update, tKey);
									Console.WriteLine ("Subscribing on missing device profile. Happens when rights to users change!");
									continue;
								} else {
									info = new DeviceProfile (prof);
									this.AddDeviceProfile (info);
									// These are sent only in the branch that does not subscribe to
									// everything, since SubscribeAll covers every profile anyway.
									profileSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.device_profile_update, info.Id);
								}
							} else {
								info.UpdateInfo (prof);
								// An updated active profile is pushed to the page here; the
								// ActiveProfile setter would not do it, because the id is
								// unchanged.
								if (ProgramManager.DeviceHandler.ActiveProfile == info.Id) {
									ProgramManager.PageDevices.ChangeToDeviceProfile (info);
								}
							}
						}
					}
					if (profilesJson.ContainsKey ("custom")) {
						JsonValue profiles = JsonValue.Parse (ProgramManager.ParseJsonValue (profilesJson ["custom"]));
						foreach (JsonValue prof in profiles) {
							string tKey = ProgramManager.ParseJsonValue (prof ["id"]);
							existing.Add (tKey);
							DeviceProfile info;
							if (!DeviceProfilesMap.TryGetValue (tKey, out info)) {
								if (update) {
									missingSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.device_profile_update, tKey);
									Console.WriteLine ("Subscribing on missing device profile. Happens when rights to users change!");
									continue;
								} else {
									info = new DeviceCustomProfile (prof);
									this.AddDeviceProfile (info);
									profileSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.device_profile_update, info.Id);
								}
							} else {
								info.UpdateInfo (prof);
								if (ProgramManager.DeviceHandler.ActiveProfile == info.Id) {
									ProgramManager.PageDevices.ChangeToDeviceProfile (info);
								}
							}
						}
					}
					if (cleanup) {
						foreach (DeviceProfile contact in this.DeviceProfiles.ToList ()) {
							if (!existing.Contains (contact.Id)) {
								this.RemoveDeviceProfile (contact);
							}
						}
					}

					// Queue mappings are resolved against the profile map, so they are refreshed
					// after each profile merge.
					DownloadDeviceProfileQueueMappings ();
				}

				// Re-applied after the merge because the contact's profile may only now be present
				// in DeviceProfilesMap.
				this.ActiveProfile = ProgramManager.ContactHandler.MyContact.DeviceProfile;
				
				if (DevicesNeedsSubscribing) {
					SubscribeAll ();
					DevicesNeedsSubscribing = false;
				} else {
					this.deviceSubscriptions.SendSubscriptions ();
					this.deviceSubscriptions.ClearSubscriptionList ();

					profileSubscriptions.SendSubscriptions ();
				}

				// Unknown ids seen in update mode are unsubscribed.
				missingSubscriptions.SendUnSubscriptions ();
			} catch(Exception e){
				ProgramManager.ReportException ("AlterDevices", e, true);
			} finally {
				Monitor.Exit (WritingDevices);
			}
		}

		/// <summary>
		/// Restores devices cached by AlterDevices, ordered by name. Devices built this way have no
		/// stored JSON, so the first server update for each always gets past SetInfo's unchanged
		/// check. Their subscriptions wait in deviceSubscriptions until the next AlterDevices.
		/// </summary>
		public void LoadSavedDevicesFromDB(){
			Monitor.Enter (this.WritingDevices);
			SqliteConnection dbcon = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
			try {
				dbcon.OpenAsync ();

				using (SqliteCommand dbcmd = dbcon.CreateCommand ()) {
					dbcmd.CommandText = "SELECT * from devices ORDER BY name ASC";
					SqliteDataReader dbrer = dbcmd.ExecuteReader ();

					while (dbrer.Read ()) {
						try{
							string sid = dbrer ["id"].ToString ();
							string type = dbrer ["type"].ToString ();
							Device info = new Device (sid, type);

							info.Description = dbrer ["description"].ToString ();
							info.Number = dbrer ["number"].ToString ();
							info.Name = dbrer ["name"].ToString ();
							info.ConnectionStatus = dbrer ["connection_status"].ToString ();
							info.IsWebrtc = dbrer ["is_webrtc"].ToString () == "yes";
							info.UserAgent = dbrer ["useragent"].ToString ();
							info.TypeInProfiles = dbrer ["type_in_profiles"].ToString ();

							this.deviceSubscriptions.CreateSubscription (SubscriptionFactory.EventTypes.device_update, info.Key ());
							AddDevice (info);
						}catch(SqliteException sqlite){
							ProgramManager.ReportException ("LoadSavedContactsFromDB", sqlite, true);
						}
					}
				}
			} catch (Exception e) {
				ProgramManager.ReportException ("LoadSavedDevicesFromDB", e, true);
			}finally{
				dbcon.Close ();
				dbcon.Dispose ();
				Monitor.Exit (this.WritingDevices);
			}
		}


		public void GetDeviceInfo(string json){
			try {
				// The given JSON becomes the devices value of the request, and the result is
				// merged in update mode without cleanup.
				string res = ProgramManager.WebService.get_devices (ProgramManager.Extension, "", false, "{\"devices\":" + json + "}");

				this.AlterDevices(res, false, true);
			} catch (Exception e) {
				ProgramManager.ReportException ("GetDeviceInfo", e, true);
			}
		}

		public void GetDeviceProfileInfo(string json){
			try {
				// Profiles are fetched only when the user has the terminalrouting right.
				if (!ProgramManager.UserRights.GetRight (UserRights.Right.terminalrouting)) {
					Console.WriteLine ("No device rights");
					return;
				}

				string res = ProgramManager.WebService.get_device_profiles (ProgramManager.Extension, "", "{\"profiles\":" + json + "}");
				
				this.AlterDevices(res, false, true);
			} catch (Exception e) {
				ProgramManager.ReportException ("GetDeviceProfileInfo", e, true);
			}
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException on a duplicate Id, so callers check
		/// DeviceProfilesMap first.
		/// </summary>
		public void AddDeviceProfile(DeviceProfile dev) {
			this.DeviceProfiles.Add (dev);
			this.DeviceProfilesMap.Add (dev.Id, dev);
			ProgramManager.PageDevices.AddDeviceProfile (dev);
		}

		public void RemoveDeviceProfile(DeviceProfile dev) {
			this.DeviceProfiles.Remove (dev);
			this.DeviceProfilesMap.Remove (dev.Id);
			ProgramManager.PageDevices.RemoveDeviceProfile (dev);
		}

		/// <summary>
		/// A duplicate Type_Id key throws in the same way, which is why AlterDevices adds a device
		/// only after TryGetValue fails.
		/// </summary>
		public void AddDevice(Device dev) {
			string id = dev.Type + "_" + dev.Id;
			this.Devices.Add (dev);
			this.DevicesMap.Add (id, dev);
			ProgramManager.PageDevices.AddDevice (dev);
		}

		public void RemoveDevice(Device dev) {
			string id = dev.Type + "_" + dev.Id;
			this.Devices.Remove (dev);
			this.DevicesMap.Remove (id);
			ProgramManager.PageDevices.RemoveDevice (dev);
		}

		/// <summary>
		/// A hard reset (soft false) empties the page, all collections, the active profile and the
		/// devices table; activeProfile is cleared through the field, so no invalidation runs.
		/// Either kind of reset can then start a full download, which re-enters WritingDevices on
		/// the same thread.
		/// </summary>
		public void Reset(bool soft, bool downloadNewData){
			Monitor.Enter (WritingDevices);
			try{			
				if (!soft) {
					ProgramManager.PageDevices.ClearAllDeviceProfiles();
					ProgramManager.PageDevices.ClearAllDevices ();
					Devices.Clear ();
					DevicesMap.Clear ();
					DeviceProfiles.Clear ();
					DeviceProfilesMap.Clear ();
					activeProfile = "";

					SqliteConnection dbcon = new SqliteConnection("Data Source=" + ProgramManager.dbPath);
					dbcon.OpenAsync ();
					try{
						using (SqliteCommand dbcmd = dbcon.CreateCommand ()) {
							dbcmd.CommandText = "DELETE FROM devices";
							dbcmd.ExecuteNonQuery ();
						}
					} catch(Exception e){
						ProgramManager.ReportException ("Reset devices Exception", e, true);
					}finally{
						dbcon.Close ();
						dbcon.Dispose ();
					}
				}
				if (downloadNewData) {
					DownloadDevicesAndSubscribe ();
				}
			} catch (Exception e) {
				ProgramManager.ReportException ("Reseting devices", e, true);
			} finally {
				Monitor.Exit (WritingDevices);
			}
		}

		public void DownloadDeviceProfileQueueMappings(){
			// Mappings are fetched only when HasPbxVersion(3, 7, 0) is true.
			if (!ProgramManager.WebSession.HasPbxVersion (3, 7, 0)) {
				return;
			}
			// The reply is handled in an AsyncCallback that takes no WritingDevices lock.
			ProgramManager.WebService.Beginget_device_profiles_for_queues("[]", new AsyncCallback(ar =>
				{
					try{
						string res = ProgramManager.WebService.Endget_device_profiles_for_queues(ar);
						if (!string.IsNullOrEmpty(res)) {
							JsonValue js = JsonValue.Parse(res);
							if(js != null && js.ContainsKey("device_profiles_for_queues")){
								// The value is JSON text parsed again; each entry is keyed by
								// queue id and may carry a profileid, e.g. queue "q1" with
								// profileid "p2" becomes mappings["q1"] = "p2".
								JsonValue innerJs = JsonValue.Parse(ProgramManager.ParseJsonValue(js["device_profiles_for_queues"]));

								Dictionary<string, string> mappings = new Dictionary<string, string>();
								foreach (KeyValuePair<string, JsonValue> qpair in innerJs) {
									Console.WriteLine (qpair.Key);
									if(qpair.Value.ContainsKey("profileid")){
										string pid = ProgramManager.ParseJsonValue(qpair.Value["profileid"]);
										mappings.Add(qpair.Key, pid);
									}
								}

								this.UpdateDeviceProfileQueueMappings(mappings);

							}
						}
					}catch(Exception e){
						ProgramManager.ReportException("DownloadDeviceProfileQueueMappings", e, true);
					}
				}), true);
		}

		/// <summary>
		/// Keeps only pairs whose queue is in QueueHandler and whose profile is in
		/// DeviceProfilesMap; e.g. with mappings {q1: p2} and p2 unknown, q1 gets no entry. The
		/// page is told after the lock is released.
		/// </summary>
		public void UpdateDeviceProfileQueueMappings(Dictionary<string, string> mappings){
			try {
				Dictionary<Queue, DeviceProfile> dict = new Dictionary<Queue, DeviceProfile>();
				lock (this.DeviceProfileQueueMappings) {
					List<Queue> allQueues = ProgramManager.QueueHandler.Queues.ToList();
					foreach (Queue queue in allQueues) {
						if(mappings.ContainsKey(queue.ID)){
							string profileId = mappings[queue.ID];
							if(this.DeviceProfilesMap.ContainsKey(profileId)){
								DeviceProfile dp = this.DeviceProfilesMap[profileId];
								dict.Add(queue, dp);
							}
						}
					}
					this.DeviceProfileQueueMappings = dict;
				}

				ProgramManager.PageDevices.UpdateDeviceProfileQueueMappingsAbstract (dict);
			} catch (Exception e) {
				ProgramManager.ReportException("UpdateDeviceProfileQueueMappings", e, true);
			}
		}

		public void SetProfileQueueMappings(string mappings) {
			// HideLoadingBar is called with false before the request and with true in the finally,
			// so the second call happens on every outcome.
			ProgramManager.MainHandler.HideLoadingBar (false, false);
			ProgramManager.WebService.Beginupdate_device_profiles_for_queues (mappings, false, new AsyncCallback (ar => {
				try {
					string res = ProgramManager.WebService.Endupdate_device_profiles_for_queues (ar);
					// A non-empty reply triggers a fresh download, so the stored mappings match
					// the server.
					if (!string.IsNullOrEmpty (res)) {
						this.DownloadDeviceProfileQueueMappings ();
					}
				} catch (Exception e) {
					ProgramManager.ReportException ("SetProfileQueueMappings", e, true);
				} finally {
					ProgramManager.MainHandler.HideLoadingBar(true, false);
				}
			}), true);
		}

		/// <summary>
		/// Puts every device and profile into one new factory and sends it in one go, separate from
		/// deviceSubscriptions.
		/// </summary>
		public void SubscribeAll() {
			SubscriptionFactory sf = new SubscriptionFactory ();
			List<Device> allDevices = this.Devices.ToList();
			foreach (Device info in allDevices) {
				sf.CreateSubscription (SubscriptionFactory.EventTypes.device_update, info.Type + "_" + info.Id);
			}
			List<DeviceProfile> allDeviceProfiles = DeviceProfiles.ToList();
			foreach (DeviceProfile info in allDeviceProfiles) {
				sf.CreateSubscription (SubscriptionFactory.EventTypes.device_profile_update, info.Id);
			}
			sf.SendSubscriptions ();
		}
	}
}
