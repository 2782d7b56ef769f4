/*
 * Models one device, filled either from server JSON or field by field from stored values, and
 * tells listeners through InvalidateEvent when it changes. SetInfo copies fields from JSON and
 * skips the work when the serialized JSON equals the last one applied. UpdateInfo wraps SetInfo
 * and then raises the event. Key() forms the Type_Id string the handler uses to index devices.
 */
using System;
using System.Json;


namespace GarneMex.Devices
{
	public class Device
	{
		public event InvalidateDelegate InvalidateEvent = null;
		
		/// <summary>
		/// For a device whose Type is exactly "me", the getter returns Number and ignores the
		/// stored name; e.g. Type "me" with Number "201" gives "201".
		/// </summary>
		public string Name { 
			get {
				if (Type == "me") {
					return Number;
				}
				return name;
			} set {
				this.name = value;
			}
		}
		private string name = "";
		public string Id = "";
		public string Type = "";
		public string TypeInProfiles = "";
		public string Number = "";
		public string Description = "";
		public string ConnectionStatus = "";
		public string UserAgent = "";
		private string jsonString;
		public bool IsWebrtc = false;
		public int Delay = 0;
		public int ReceiveCalls = 1;


		public Device(string id, string type) {
			this.Id = id;
			this.Type = type;
		}

		/// <summary>
		/// Exceptions from SetInfo are reported rather than thrown, so the device may keep only the
		/// fields set before the failure.
		/// </summary>
		public Device(JsonValue json) {
			try {
				SetInfo (json);
			} catch(Exception e) {
				ProgramManager.ReportException("Device Init", e, true);
			}
		}

		/// <summary>
		/// With null JSON only the event fires; the event also fires when SetInfo returned early on
		/// unchanged JSON.
		/// </summary>
		public void UpdateInfo(JsonValue json = null) {
			try {
				if (json != null) {
					SetInfo (json);
				}

				if(this.InvalidateEvent != null){
					this.InvalidateEvent (null);
				}
			} catch(Exception e) {
				ProgramManager.ReportException("Device UpdateInfo", e, true);
			}
		}

		private void SetInfo(JsonValue json){
			string jsonValue = ProgramManager.ParseJsonValue (json);
			// A serialized copy of the last applied JSON lets an identical update return before
			// any field is touched.
			if (jsonString != null) {
				if (jsonString == jsonValue) {
					return;
				}
			}
			jsonString = jsonValue;
			Type = ProgramManager.ParseJsonValue (json ["type"]);
			Id = ProgramManager.ParseJsonValue (json ["id"]);
			Description = ProgramManager.ParseJsonValue (json ["description"]);
			// A "me" device only carries a number here; name, status, WebRTC flag and user agent
			// are read for every other type.
			if (Type.ToLower () == "me") {
				Number = ProgramManager.ParseJsonValue (json ["number"]);
			} else {
				Name = ProgramManager.ParseJsonValue (json ["name"]);
				ConnectionStatus = ProgramManager.ParseJsonValue (json ["connection_status"]);
				IsWebrtc = ProgramManager.ParseJsonValue (json ["is_webrtc"]) == "yes";
				string uas = ProgramManager.ParseJsonValue (json ["useragent"]);
				UserAgent = string.IsNullOrEmpty(uas) ? "": uas;
			}
			// Without type_in_profiles, WebRTC devices are grouped as "webrtc" and others under
			// their own Type.
			if (json.ContainsKey ("type_in_profiles")) {
				TypeInProfiles = ProgramManager.ParseJsonValue (json ["type_in_profiles"]);
			} else {
				TypeInProfiles = IsWebrtc ? "webrtc": Type;
			}
		}

		/// <summary>
		/// Fallback order: the number for "me" devices, then description, then user agent, and
		/// finally Name.
		/// </summary>
		public string GetNameToDisplay(){
			if (Type.ToLower () == "me" && !string.IsNullOrEmpty (Number)) {
				return Number;
			}
			if (!string.IsNullOrEmpty (Description)) {
				return Description;
			}
			if (!string.IsNullOrEmpty (UserAgent)) {
				return UserAgent;
			}
			return Name;
		}

		/// <summary>
		/// E.g. Type "phone" with Id "12" gives "phone_12", the same key that AddDevice and
		/// AlterDevices build.
		/// </summary>
		public string Key() {
			return Type + "_" + Id;
		}
	}
}
