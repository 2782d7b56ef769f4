using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarneMex.Contacts;

namespace GarneMex.Pages
{
	/// <summary>
	/// Common class for settings platform implementation
	/// </summary>
	public abstract class PageSettings
	{
		/// <summary>
		/// Constructor
		/// </summary>
		protected PageSettings()
		{ }

		#region Variables
		// static
		public static List<string> DialDirections = new List<string> { "youcallpbx", "pbxcallsyou", "normal" };

		/// <summary>
		/// Statuses, StatusMap and StatusesArray are rebuilt together by UpdateSettingsStatuses
		/// from the Statuses element of the settings XML.
		/// </summary>
		public List<KeyValuePair<string,string>> Statuses = new List<KeyValuePair<string,string>>();
		public Dictionary<string,string> StatusMap = new Dictionary<string,string>();
		public string[] StatusesArray = new string[0];

		public List<KeyValuePair<string,string>> StatusMappings = new List<KeyValuePair<string,string>>();
		public string[] StatusMappingsArray = new string[0];
		#endregion

		/// <summary>
		/// Platform specific static function implementations
		/// </summary>
		public abstract void InitAbstract();
		public abstract void ChangeReturnTimeButton(int status_key, Contact contact);
		public abstract void DateTimePickerPopup(DateTimeReturnDelegate returnDelegate, Contact contact);
		public abstract void ChangeDialDirectionButton();
		public abstract void ChangeNoteButton(Contact contact);
		public abstract void ChangeStatusButton(Contact contact);
		public abstract void ChangeForwardButton(Contact contact);
		public abstract void ChangeFollowPBXButton();
		public abstract void FollowPBXChanged();
		public abstract void MobilesPrivateModeChanged();
		public abstract void UseCallInfoChanged();
		public abstract void OutgoingNumberChanged();
		public abstract void ClearMEXDevices(List<MEDevice> meDevices);
		public abstract void AddMexDevice(string id, string number, string description, bool mex_active);
		public abstract void AddGroupAbstract(Group group);
		public abstract void RemoveGroupAbstract(Group group);
		public abstract void ClearGroupsAbstract();
		public abstract void ReOrderGroupsAbstract();
		public abstract void UpdateMyContactAbstract();
		protected abstract void UpdateSettingsApplicationAbstract(string dialdir, string pickupdevice, string softphoneActive, string callout);
		public abstract void SetDeviceLocalStorageValue(string name, string val);
		public abstract string GetDeviceLocalStorageValue(string name);


		/// <summary>
		/// Init settings page
		/// </summary>
		public void Init()
		{
			InitAbstract();
		}

		/// <summary>
		/// Web service respons; Set advanced settings completed
		/// </summary>
		/// <param name="ar"></param>
		public void set_advanced_settingsCompleted(IAsyncResult ar)
		{
			try
			{
				bool setAdvancedOk = ProgramManager.WebService.Endset_advanced_settings(ar);

				// On a rejected change nothing is reloaded; the finally still clears the loading
				// bar.
				if (setAdvancedOk)
				{
					// load setting again
					var advArr = System.Json.JsonValue.Parse(ProgramManager.ContactHandler.BundledAdvancedSettings());

					// update
					ProgramManager.ContactHandler.UpdateBundledSettings(advArr);

					// update the settings page
					FollowPBXChanged();
					MobilesPrivateModeChanged();
					UseCallInfoChanged();
					MEXChanged();
					OutgoingNumberChanged();
				}
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("PageSettings Init", ex);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar(true, false);
			}
		}

		/// <summary>
		/// Web service respons: Set info completed
		/// </summary>
		/// <param name="ar"></param>
		public void set_contact_infoCompleted(IAsyncResult ar)
		{
			Console.WriteLine("Set contact info COMPLETED");
			try
			{
				string ret = ProgramManager.WebService.Endset_contact_info(ar);

				// The contact is refreshed only for a non-empty reply with a Contact as state; a
				// null state, such as an unknown contactId in SaveStatus or ChangeForward, gets no
				// refresh.
				if (!string.IsNullOrEmpty(ret) && ar.AsyncState != null &&
				    ar.AsyncState is Contact)
				{
					var contact = (Contact)ar.AsyncState;

					// UpdateContact is given a JSON array of contact IDs as text.
					var c = new System.Json.JsonArray();
					c.Add(contact.ID);

					// get info for contact
					ProgramManager.ThreadHandler.QueueAction(() =>
					{
						// update this contact without showing the NotifyUserContactsChanged event
						ProgramManager.ContactHandler.ShowProfileChangeInfo = false;
						// This runs later on the thread handler's queue; the flag mutes the change
						// notice only around this one update.
						ProgramManager.ContactHandler.UpdateContact(c.ToString(), ContactHandler.ContactType.User);
						ProgramManager.ContactHandler.ShowProfileChangeInfo = true;
					});
				}
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("set_contact_infoCompleted", ex);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar(true, false);
			}
		}

		/// <summary>
		/// Web service respons: Set group visible completed
		/// </summary>
		/// <param name="ar"></param>
		public void set_group_visibleCompleted(IAsyncResult ar)
		{
			try
			{
				Console.WriteLine("set_group_visibleCompleted");
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("set_group_visibleCompleted", ex);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar(true, false);
			}
		}

		/// <summary>
		/// Web service respons; Set group priority completed
		/// </summary>
		/// <param name="ar"></param>
		public void set_group_priorityCompleted(IAsyncResult ar)
		{
			try
			{
				Console.WriteLine("set_group_priorityCompleted");
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("set_group_priorityCompleted", ex);
			}
			finally
			{
				ProgramManager.MainHandler.HideLoadingBar(true, false);
			}
		}

		/// <summary>
		/// Update my contact
		/// </summary>
		public void UpdateMyContact()
		{
			Console.WriteLine("UpdateMyContact");

			UpdateMyContactAbstract();
			FollowPBXChanged();
			MobilesPrivateModeChanged();
			UseCallInfoChanged();
			OutgoingNumberChanged();
			MEXChanged();
		}

		/// <summary>
		/// Web service respond; MEX changed
		/// </summary>
		public void MEXChanged()
		{
			Console.WriteLine("MEXChanged");

			// lock
			System.Threading.Monitor.Enter(ProgramManager.WritingSettings);

			try
			{
				// The devices are copied under the map's lock and the platform list is rebuilt
				// outside it, so the platform calls never run while the map is locked.
				// WritingSettings stays held throughout, so two rebuilds cannot interleave their
				// clear and add steps.
				var meList = new List<MEDevice>();

				// Devices to list for ANDROID
				lock (ProgramManager.ContactHandler.MEDevicesMap)
				{
					foreach (var kv in ProgramManager.ContactHandler.MEDevicesMap)
					{
						meList.Add(kv.Value);
					}
				}
				ClearMEXDevices(meList);
				foreach (var me in meList) AddMexDevice(me.id, me.number, me.description, me.mex_active);
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("MEXChanged", ex);
			}
			finally
			{
				// unlock
				Monitor.Exit(ProgramManager.WritingSettings);
			}
		}

		/// <summary>
		/// Update settings statuses
		/// </summary>
		public virtual void UpdateSettingsStatuses()
		{
			try
			{
				// set to full
				lock (Statuses)
				{
					// If a Status element lacks key or value, the exception is reported and both
					// collections keep only the entries read before it.
					Statuses.Clear();
					StatusMap.Clear();

					var statusAllXMLElements = ProgramManager.SettingsXML.Element("Statuses").Elements("Status");
					foreach (XMLElement status in statusAllXMLElements)
					{
						string key = status.Attribute("key").Value();
						string value = status.Attribute("value").Value();
						Statuses.Add(new KeyValuePair<string, string>(key, value));
						// With duplicate keys, Statuses keeps every entry while StatusMap keeps
						// only the last value.
						StatusMap[key] = value;
					}
				}

				// set array
				lock (StatusesArray)
				{
					// StatusesArray holds the values in the order of Statuses, so an index picked
					// from the array is an index into Statuses.
					StatusesArray = new string[Statuses.Count];
					int index = 0;
					foreach (var kv in Statuses)
					{
						StatusesArray[index] = kv.Value;
						index += 1;
					}
				}
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("UpdateSettingsStatuses", ex);
			}
		}

		/// <summary>
		/// Update status mappings from json info (contact or bundled)
		/// </summary>
		/// <param name="StatusMappingsJson"></param>
		public virtual void UpdateSettingsStatusMappings(System.Json.JsonValue StatusMappingsJson)
		{
			try
			{
				// set array
				lock (StatusMappingsArray)
				{
					StatusMappingsArray = ProgramManager.ContactHandler.CreateStatusArray(StatusMappingsJson,
					                                                                      StatusMappings);
				}

			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("UpdateSettingsStatusMappings", ex);
			}
		}

		/// <summary>
		/// Load settings statuses mappings
		/// </summary>
		public virtual void LoadSettingsStatusMappings()
		{
			try
			{
				// Without a StatusMappings element, the mappings share the status list and array
				// instead of copying them. UpdateSettingsStatuses clears and refills that same
				// list, so StatusMappings follows it. It assigns a new StatusesArray, though, so
				// StatusMappingsArray keeps the array it had. Run UpdateSettingsStatuses first so
				// there is something to share.
				if (ProgramManager.SettingsXML.HasElement("StatusMappings"))
				{
					// get json string
					var statusMappingsElement = ProgramManager.SettingsXML.Element("StatusMappings");
					var json = System.Json.JsonValue.Parse(statusMappingsElement.Attribute("json").Value());

					// update
					UpdateSettingsStatusMappings(json);

				}
				else
				{
					// use normal status
					StatusMappings = Statuses;
					StatusMappingsArray = StatusesArray;

					if (ProgramManager.ContactHandler.MyContact != null)
					{
						ProgramManager.ContactHandler.MyContact.StatusMappings = StatusMappings;
					}
				}
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("LoadSettingsStatusMappings", ex);
			}
		}

		/// <summary>
		/// Setting extensionchanged in xml
		/// </summary>
		public void SetExtensionChangedXML(bool trueorfalse)
		{
			// lock
			Monitor.Enter(ProgramManager.WritingSettings);

			try
			{
				// set xml
				if (ProgramManager.SettingsXML.HasElement("Application"))
				{
					// Unlike SetXMLSetting, a missing Application element is never created here.
					if (ProgramManager.SettingsXML.Element("Application").HasAttribute("extensionchanged"))
					{
						ProgramManager.SettingsXML.Element("Application").Attribute("extensionchanged").SetValue(trueorfalse);
					}
					else
					{
						ProgramManager.SettingsXML.Element("Application").AddAttribute("extensionchanged", trueorfalse);
					}

					ProgramManager.SettingsXML.Save(ProgramManager.FileSettingsXMLPath);
				}
				else
				{
					Console.WriteLine("When SetExtensionChangedXML: SettingsXML missing element Application. Should not happen!");
				}
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("SetExtensionChangedXML", ex);
			}
			finally
			{
				// unlock
				Monitor.Exit(ProgramManager.WritingSettings);
			}
		}

		/// <summary>
		/// Update settings extension
		/// </summary>
		public void UpdateSettingsExtension()
		{
			// update
			FollowPBXChanged();
			MobilesPrivateModeChanged();
			UseCallInfoChanged();
			OutgoingNumberChanged();
		}

		/// <summary>
		/// Change the pickup device
		/// </summary>
		/// <param name="id"></param>
		public void ChangePickupDevice(string id)
		{
			// set in xml	
			SetXMLSetting("Application", "pickup_device", id);
			UpdateSettingsApplication();
		}

		/// <summary>
		/// Build from time string to datetime format string
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public string ToDate(string time)
		{
			// Null or empty time, other than "tomorrow", returns an empty string.
			string ret = "";

			// start of tomorrow
			if (time == "tomorrow")
			{
				DateTime tomorrow = DateTime.Now;
				tomorrow = tomorrow.AddDays(1);
				// This is midnight at the start of tomorrow in local time, then shifted to UTC, so
				// in a zone at UTC+1 it becomes 23:00 UTC of the current day.
				tomorrow = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, 0, 0, 0).ToUniversalTime();

				ret = DateToString(tomorrow);
			}

			else if (!string.IsNullOrEmpty(time))
			{
				var dt = DateTime.UtcNow;
				// time is an offset in minutes from now; text that int.Parse cannot read throws
				// out of this method.
				dt = dt.AddMinutes(int.Parse(time));

				// The time is rounded to the nearest five minutes. For example, 10:14 plus "37" is
				// 10:51; 51 / 5 = 10.2 rounds to 10, giving 10:50. At 10:58, 11.6 rounds to 12,
				// and adding 2 minutes rolls over to 11:00. Minute / 5 never ends in .5, so no tie
				// arises.
				double div = (float)dt.Minute / (float)5;
				div = Math.Round(div) * 5;

				dt = dt.AddMinutes(div - dt.Minute);

				// set
				ret = DateToString(dt);
			}

			return ret;
		}

		/// <summary>
		/// Clear return time for this contact
		/// </summary>
		public void ClearReturnTime()
		{
			Console.WriteLine("Clear return time");
			// HideLoadingBar(false, false) before each request pairs with HideLoadingBar(true,
			// false) in its completion handler.
			ProgramManager.MainHandler.HideLoadingBar(false, false);
			ProgramManager.WebService.Beginset_contact_info(ProgramManager.ContactHandler.MyContact.ID,
				ProgramManager.ContactHandler.MyContact.ForwardNumber,
				ProgramManager.ContactHandler.MyContact.StatusRaw,
				"", // empty time
				ProgramManager.ContactHandler.MyContact.Notice,
				ProgramManager.ContactHandler.MyContact.SettingsProfile,
				set_contact_infoCompleted, ProgramManager.ContactHandler.MyContact);
		}

		/// <summary>
		/// Date to string
		/// </summary>
		/// <param name="dateTime"></param>
		/// <returns></returns>
		public string DateToString(DateTime dateTime)
		{
			// The result reads year-MM-dd HH:mm with two-digit fields; seconds are dropped.
			return dateTime.Year.ToString() +
				"-" + AddPreZero(dateTime.Month) +
				"-" + AddPreZero(dateTime.Day) +
				" " + AddPreZero(dateTime.Hour) +
				":" + AddPreZero(dateTime.Minute);
		}

		/// <summary>
		/// Add 0 before
		/// </summary>
		/// <param name="number"></param>
		/// <returns></returns>
		string AddPreZero(int number)
		{
			// Values 0 to 9 get a leading zero, so 7 becomes "07".
			if (number >= 10)
			{
				return number.ToString();
			}
			return "0" + number;
		}

		/// <summary>
		/// User changed dial direction
		/// </summary>
		/// <param name="which"></param>
		public void ChangeDialDirectionDelegate(int which)
		{
			// get
			string dir = "";

			try
			{
				// An index outside DialDirections is reported and nothing is stored.
				dir = DialDirections[which];
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("ChangeDialDirectionDelegate", ex);
				return;
			}

			Console.WriteLine("ChangeDialDirectionDelegate " + dir);

			if (!string.IsNullOrEmpty(dir))
			{
				// Save as a device setting
				SetDeviceLocalStorageValue("dialdirection", dir);
			}

			// set in xml
			SetXMLSetting("Application", "dialdirection", dir);
			UpdateSettingsApplication();
		}

		/// <summary>
		/// Change note
		/// </summary>
		/// <param name="note"></param>
		public void ChangeNote(string note, Contact contact)
		{
			// get current time in correct format
			string time = GetCurrentReturnTime(contact);

			ProgramManager.MainHandler.HideLoadingBar(false, false);
			ProgramManager.WebService.Beginset_contact_info(contact.ID, contact.ForwardNumber,
				contact.StatusRaw, time, note, contact.SettingsProfile, set_contact_infoCompleted,
				contact);
		}

		/// <summary>
		/// Get correct return time 
		/// </summary>
		/// <param name="contact"></param>
		/// <returns></returns>
		private string GetCurrentReturnTime(Contact contact)
		{
			string time = "";
			// The return time is resent in DateToString form so that changing the note or status
			// keeps it. An unparseable ReturnTime, or an empty ReturnTimeEpoch, gives an empty
			// time.
			if (!string.IsNullOrEmpty(contact.ReturnTime))
			{
				// ReturnTimeEpoch null, contact created in desktop program, evaluate return time string directly
				if (contact.ReturnTimeEpoch == null)
				{
					DateTime dt;

					if (DateTime.TryParse(contact.ReturnTime, out dt))
					{
						time = DateToString(dt);
					}
				}
				else if (contact.ReturnTimeEpoch != "")
				{
					// get time from return time
					var dt = ProgramManager.DateFormatter.TimestampToDateTime(contact.ReturnTimeEpoch);
					time = DateToString(dt);
				}
			}

			return time;
		}

		/// <summary>
		/// Change status delegate
		/// </summary>
		/// <param name="which"></param>
		public void ChangeStatusDelegate(int which, Contact contact)
		{
			// An index beyond the contact's mappings is ignored and no request is sent.
			if (contact.StatusMappings.Count <= which)
			{
				return;
			}

			// get current time in correct format
			string time = GetCurrentReturnTime(contact);

			// Get from choice
			var statusProfile = GetStatusAndProfileFromChoice(which, contact.StatusMappings);
			string profile = statusProfile.Item2;
			string status = statusProfile.Item1;

			// if online and don't disturb, clear time
			if (status == "0" && profile == "0")
			{
				// Status "0" with profile "0" is online, which carries no return time.
				time = "";
			}

			ProgramManager.MainHandler.HideLoadingBar(false, false);
			// The forward number is sent empty, so picking a status clears any forward.
			ProgramManager.WebService.Beginset_contact_info(contact.ID, "",
				status, time, contact.Notice, profile, set_contact_infoCompleted, contact);
		}

		/// <summary>
		/// Softphone as outgoing call
		/// </summary>
		/// <param name="which"></param>
		public void ChangeCalloutSetupDelegate(int which)
		{
			// set in xml
			SetXMLSetting("Softphone", "use_as_outgoing", (which == 0 ? "yes" : "no"), true);
			// which 0 means yes and any other value means no; the Softphone element is created if
			// missing.
			UpdateSettingsApplication();
		}

		/// <summary>
		/// Softphone active or not
		/// </summary>
		/// <param name="active"></param>
		public void ChangeSoftphoneActive(bool active)
		{
			bool wasActive = ProgramManager.SoftphoneHandler.GetSoftphoneActive();
			// Activate and Deactivate run only on an actual change; the view is refreshed either
			// way.
			if (active && wasActive == false)
			{
				ProgramManager.SoftphoneHandler.ActivateSoftphone();
			}
			else if (!active && wasActive == true)
			{
				ProgramManager.SoftphoneHandler.DeactivateSoftphone();
			}

			UpdateSettingsApplication();
		}

		/// <summary>
		/// Change forward to
		/// </summary>
		/// <param name="forward"></param>
		public void ChangeForward(string forward, string contactId)
		{
			ProgramManager.MainHandler.HideLoadingBar(false, false);

			Contact contact = null;
			if (contactId != null)
			{
				ProgramManager.ContactHandler.UserContactsMap.TryGetValue(contactId, out contact);
			}

			// The forward is set together with online status and no return time; the notice is
			// kept.
			ProgramManager.WebService.Beginset_contact_info(contactId, forward,
			                                 "0", "", contact.Notice, "0", set_contact_infoCompleted, contact); // 0 is the Online status
		}

		/// <summary>
		/// Clear status
		/// </summary>
		public void ClearStatus()
		{
			Console.WriteLine("Clear status");
			ProgramManager.MainHandler.HideLoadingBar(false, false);
			// Sets status and profile to online and clears forward, return time and notice.
			ProgramManager.WebService.Beginset_contact_info(ProgramManager.ContactHandler.MyContact.ID, "",
				"0", "", "", "0", set_contact_infoCompleted, ProgramManager.ContactHandler.MyContact); // 0 is the Online status
		}

		/// <summary>
		/// Save status
		/// </summary>
		public void SaveStatus(string forward, string statusRaw, string returnTime, string notice, string profile, string contactId)
		{
			ProgramManager.MainHandler.HideLoadingBar(false, false);

			Contact contact = null;
			if (contactId != null)
			{
				ProgramManager.ContactHandler.UserContactsMap.TryGetValue(contactId, out contact);
			}

			// The contact goes along as state so the completion handler can refresh it.
			ProgramManager.WebService.Beginset_contact_info(contactId,
					forward, statusRaw, returnTime, notice, profile,
					set_contact_infoCompleted, contact);
		}

		/// <summary>
		/// Change follow PBX
		/// </summary>
		/// <param name="follow"></param>
		public void ChangeFollowPBX(bool follow)
		{
			ProgramManager.MainHandler.HideLoadingBar(false, false);
			// Value forms differ per key: follow_pbx_status takes a bare 1 or 0,
			// all_mes_directtoext a quoted YES or NO, and use_call_info a quoted "1" or "0".
			ProgramManager.WebService.Beginset_advanced_settings(ProgramManager.Extension,
				"{\"follow_pbx_status\":" + (follow ? "1" : "0") + "}",
												  set_advanced_settingsCompleted, null);
		}

		/// <summary>
		/// Change all mobile extensions direct to extension
		/// </summary>
		/// <param name="directtoext"></param>
		public void ChangeAllMesDirectToExt(bool directtoext)
		{
			ProgramManager.MainHandler.HideLoadingBar(false, false);
			ProgramManager.WebService.Beginset_advanced_settings(ProgramManager.Extension,
				"{\"all_mes_directtoext\":\"" + (directtoext ? "YES" : "NO") + "\"}",
				set_advanced_settingsCompleted, null);
		}

		/// <summary>
		/// Change use call info
		/// </summary>
		/// <param name="usecallinfo"></param>
		public void ChangeUseCallInfo(bool usecallinfo)
		{
			ProgramManager.MainHandler.HideLoadingBar(false, false);
			ProgramManager.WebService.Beginset_advanced_settings(ProgramManager.Extension,
				"{\"use_call_info\":\"" + (usecallinfo ? "1" : "0") + "\"}",
				set_advanced_settingsCompleted, null);
		}

		/// <summary>
		/// Change outgoing number
		/// </summary>
		/// <param name="id"></param>
		public void ChangeOutgoingNumber(string id)
		{
			ProgramManager.MainHandler.HideLoadingBar(false, false);
			ProgramManager.WebService.Beginset_advanced_settings(ProgramManager.Extension,
				"{\"outgoing_number\":\"" + id + "\"}",
				set_advanced_settingsCompleted, null);
		}

		/// <summary>
		/// Set mex active
		/// </summary>
		/// <param name="id"></param>
		public void SetMexActive(string id)
		{
			ProgramManager.MainHandler.HideLoadingBar(false, false);
			ProgramManager.WebService.Beginset_advanced_settings(ProgramManager.Extension,
				"{\"mex_device\":\"" + id + "\"}",
				set_advanced_settingsCompleted, null);
		}

		/// <summary>
		/// Sets user group visibility
		/// </summary>
		/// <param name="group"></param>
		/// <param name="visible"></param>
		public void SetUserGroupVisibility(string group, bool visible)
		{
			ProgramManager.MainHandler.HideLoadingBar(false, false);
			ProgramManager.WebService.Beginset_group_visible(group, visible, set_group_visibleCompleted, null);
		}

		/// <summary>
		/// Sets user group priority
		/// </summary>
		/// <param name="group">Group id</param>
		/// <param name="priority">New priority</param>
		public void SetUserGroupPriority(string group, string priority)
		{
			ProgramManager.MainHandler.HideLoadingBar(false, false);
			ProgramManager.WebService.Beginset_group_priority(group, priority, set_group_priorityCompleted, null);
		}

		/// <summary>
		/// Status and profile values
		/// </summary>
		/// <param name="which"></param>
		/// <param name="statusMappings"></param>
		/// <returns></returns>
		public Tuple<string, string> GetStatusAndProfileFromChoice(int which,
		                                                           List<KeyValuePair<string, string>> statusMappings)
		{
			if (statusMappings.Count <= which)
			{
				// An index past the end yields the online pair ("0", "0").
				return new Tuple<string, string>("0", "0");
			}

			// get selected
			string value = statusMappings[which].Key;
			// Keys take the form status_profile: "3_2" gives status "3" and profile "2", and "3"
			// alone gives profile "0". A "forward" status maps to the online pair.
			string[] values = value.Split('_');

			string profile = values.Length > 1 ? values[1] : "0";
			string status = values[0];

			// forward
			if (status == "forward")
			{
				status = "0";
				profile = "0";
			}

			return new Tuple<string, string>(status,profile);
		}

		/// <summary>
		/// Format unix time
		/// </summary>
		/// <param name="utcdate"></param>
		/// <returns></returns>
		public static string FormatUnixReturnTime(string utcdate)
		{
			// empty
			if (utcdate == "")
			{
				// There are three outcomes: empty gives empty, a parseable date gives "unix" plus
				// the epoch, and anything else, null included, gives null.
				return "";
			}

			// to unix
			DateTime dt;
			if (DateTime.TryParse(utcdate, out dt))
			{
				return "unix" + ProgramManager.DateFormatter.ConvertToUnixtime(dt);
			}

			// not a date
			return null;
		}

		/// <summary>
		/// Update Application settings
		/// </summary>
		public void UpdateSettingsApplication()
		{
			// dial direction
			var dialDirSetting = GetXMLSetting("Application", "dialdirection");
			string dialdir = "";
			if (dialDirSetting != null)
			{
				// dialdir is compared in lower case and is empty when unset.
				dialdir = dialDirSetting.Value().ToLower();
			}

			// pickup device
			var pickupDev = GetXMLSetting("Application", "pickup_device");
			// PickupDevice is overwritten only when the XML has the attribute; otherwise it keeps
			// its previous value.
			if (pickupDev != null)
			{
				ProgramManager.CallHandler.PickupDevice = pickupDev.Value();
			}

			// softphone as callout
			string calloutsetup = "";
			var calloutdevice = GetXMLSetting("Softphone", "use_as_outgoing");
			if (calloutdevice != null)
			{
				calloutsetup = ProgramManager.MainHandler.GetStringByKeyName(calloutdevice.Value() == "yes" ? "softphone" : "regular_phone_dialdir");
			}
			else
			{
				// A missing use_as_outgoing attribute counts as softphone.
				calloutsetup = "softphone";
			}

			// softphone active
			string softphoneactive = ProgramManager.SoftphoneHandler.GetSoftphoneActive() ? ProgramManager.MainHandler.GetStringByKeyName("on") : ProgramManager.MainHandler.GetStringByKeyName("off");

			UpdateSettingsApplicationAbstract(dialdir,
												ProgramManager.CallHandler.PickupDevice,
			                                   softphoneactive,
			                                   calloutsetup);
		}

		/// <summary>
		/// Set settings xml
		/// </summary>
		/// <param name="element"></param>
		/// <param name="attribute"></param>
		/// <param name="value"></param>
		public void SetXMLSetting(string element, string attribute, string value, bool createElement = false)
		{
			System.Console.WriteLine("SetXMLSetting");

			// lock
			System.Threading.Monitor.Enter(ProgramManager.WritingSettings);

			// The WritingSettings lock is shared with MEXChanged and SetExtensionChangedXML. The
			// whole file is saved after each single attribute change.
			try
			{
				// create?
				if (createElement && !(ProgramManager.SettingsXML.HasElement(element)))
				{
					ProgramManager.SettingsXML.AddElement(new XMLElement(element));
				}

				// error checking
				else if (!(ProgramManager.SettingsXML.HasElement(element)))
				{
					Console.WriteLine("SetXMLSetting missing element " + element + ". Should not happen!");
					return;
				}

				// set or add attribute
				if (ProgramManager.SettingsXML.Element(element).HasAttribute(attribute))
				{
					ProgramManager.SettingsXML.Element(element).Attribute(attribute).SetValue(value);
				}
				else
				{
					ProgramManager.SettingsXML.Element(element).AddAttribute(attribute, value);
				}

				// save
				ProgramManager.SettingsXML.Save(ProgramManager.FileSettingsXMLPath);
			}
			catch (Exception ex)
			{
				ProgramManager.ReportException("SetXMLSetting", ex);
			}
			finally
			{
				// unlock
				Monitor.Exit(ProgramManager.WritingSettings);
			}
		}

		/// <summary>
		/// Returns a xmlattribute or null
		/// </summary>
		/// <param name="element"></param>
		/// <param name="attribute"></param>
		public XMLAttribute GetXMLSetting(string element, string attribute)
		{
			// Returns null when either the element or the attribute is missing, so callers check
			// before calling Value().
			XMLAttribute attr = null;

			// get attribute
			if (ProgramManager.SettingsXML.HasElement(element) &&
			    ProgramManager.SettingsXML.Element(element).HasAttribute(attribute))
			{
				attr = ProgramManager.SettingsXML.Element(element).Attribute(attribute);
			}

			return attr;
		}
	}
}
