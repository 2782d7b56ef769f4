/*
 * Models a profile with an id, a name and a list of per-device settings parsed from server JSON,
 * and notifies listeners through InvalidateEvent. SetInfo is virtual so subclasses can add fields,
 * and SetSettings is the hook that decides which setting type gets built.
 */
using System;
using System.Json;
using System.Collections.Generic;

namespace GarneMex.Devices
{
	public class DeviceProfile
	{
		public event InvalidateDelegate InvalidateEvent = null;

		public string Id = "";
		public string Name = "";
		public string PbxIndex ="";
		public List<DeviceSetting> DeviceSettings = new List<DeviceSetting>();

		private string jsonString;

		public DeviceProfile(JsonValue json)
		{
			try {
				SetInfo (json);
			} catch(Exception e) {
				ProgramManager.ReportException("DeviceProfile", e, true);
			}
		}

		/// <summary>
		/// Invalidates even when SetInfo returned early on unchanged JSON.
		/// </summary>
		public void UpdateInfo(JsonValue json) {
			try {
				SetInfo (json);
				this.Invalidate ();
			} catch(Exception e) {
				ProgramManager.ReportException("DeviceProfile", e, true);
			}
		}

		public void Invalidate(){
			if (InvalidateEvent != null) {
				this.InvalidateEvent (null);
			}
		}

		protected virtual void SetInfo(JsonValue json){
			string jsonValue = ProgramManager.ParseJsonValue (json);
			// Identical JSON returns before Id, Name or the settings are touched.
			if (jsonString != null) {
				if (jsonString == jsonValue) {
					return;
				}
			}
			jsonString = jsonValue;
			Console.WriteLine ("DeviceProfile SetInfo");

			Id = ProgramManager.ParseJsonValue (json ["id"]);
			Name = ProgramManager.ParseJsonValue (json ["name"]);

			// Settings are rebuilt from scratch; the settings value is JSON text, parsed again and
			// then handed to the virtual SetSettings.
			this.DeviceSettings.Clear ();
			JsonValue parsedSettings = JsonValue.Parse (ProgramManager.ParseJsonValue (json ["settings"]));
			SetSettings (parsedSettings);
		}

		public virtual void SetSettings(JsonValue parsedSettings){
			foreach (JsonValue sjs in parsedSettings) {

				this.DeviceSettings.Add (new DeviceSetting (sjs));
			}
		}
	}
}
