/*
 * Extends device profiles with an extension and a fallback global profile, and gives their
 * settings a device id. DeviceCustomProfile reuses the base parsing, then reads its extra fields
 * and builds DeviceCustomSetting entries through the SetSettings override. Both types can write
 * themselves out as small JSON strings.
 */
using System;
using System.Json;


namespace GarneMex.Devices
{
	public class DeviceCustomProfile : DeviceProfile
	{
		public string Extension = "";

		public DeviceProfile DeviceProfileFallback;

		public DeviceCustomProfile(JsonValue json) : base(json){
			
		}

		protected override void SetInfo(JsonValue json){
			base.SetInfo (json);
			Console.WriteLine ("DeviceCustomProfile SetInfo");
			Extension = ProgramManager.ParseJsonValue (json ["extension"]);
			// The fallback is looked up in the handler's profile map, so global profiles must be
			// added first; a missing id makes the indexer throw, and the base constructor or
			// UpdateInfo reports it.
			DeviceProfileFallback = ProgramManager.DeviceHandler.DeviceProfilesMap [ProgramManager.ParseJsonValue (json ["global_profile_fallback"])];
		}

		/// <summary>
		/// The base SetInfo calls this after clearing DeviceSettings, so every setting becomes a
		/// DeviceCustomSetting.
		/// </summary>
		public override void SetSettings(JsonValue parsedSettings){
			foreach (JsonValue sjs in parsedSettings) {
				DeviceSettings.Add (new DeviceCustomSetting (sjs));
			}
		}

		public string GetAsJsonString(){
			return "{\"id\":\"" + Id + "\"" + ",\"name\":\"" + Name + "\"}";
		}
	}

	public class DeviceCustomSetting : DeviceSetting{
		public string DeviceId = "";


		public DeviceCustomSetting(JsonValue json) : base(json){
			try {
				DeviceId = (string)json ["device_id"];
			}catch(Exception ex){
				ProgramManager.ReportException("DeviceCustomSetting Init", ex, true);
			}
		}

		public DeviceCustomSetting(string deviceId, string deviceType ,int delay, int receiveCalls) : base(deviceType, delay, receiveCalls){
			try {
				DeviceId = deviceId;
			}catch(Exception ex){
				ProgramManager.ReportException("DeviceCustomSetting Init", ex, true);
			}
		}

		/// <summary>
		/// Numbers are written as quoted strings, e.g. Delay 10 gives "delay":"10".
		/// </summary>
		public string GetAsJsonString(){
			return "{\"id\":\"" + DeviceId + "\""
				+ ",\"type\":\"" + DeviceType + "\""
				+ ",\"delay\":\"" + this.Delay.ToString() + "\""
				+ ",\"receive_calls\":\"" + this.ReceiveCalls.ToString() + "\"}";
		}
	}
}
