/*
 * Holds one per-device rule of a profile, with its device type, delay and receive_calls value,
 * read from JSON or passed in directly.
 */
using System;
using System.Json;

namespace GarneMex.Devices
{
	public class DeviceSetting{
		private string jsonString;
		public string DeviceType = "";
		public int Delay = 0;
		public int ReceiveCalls = 1;

		/// <summary>
		/// If the device_type cast or an int parse throws, the exception is reported and the fields
		/// not yet set keep their defaults of 0 and 1.
		/// </summary>
		public DeviceSetting(JsonValue json){
			try {
				string jsonValue = ProgramManager.ParseJsonValue (json);
				if (jsonString != null) {
					if (jsonString == jsonValue) {
						return;
					}
				}
				jsonString = jsonValue;
				DeviceType = (string)json ["device_type"];
				Delay = ProgramManager.ParseJsonValueToInt(json ["delay"]);
				ReceiveCalls = ProgramManager.ParseJsonValueToInt(json ["receive_calls"]);
			}catch(Exception ex){
				ProgramManager.ReportException("DeviceSetting", ex, true);
			}
		}

		public DeviceSetting(string deviceType, int delay, int receiveCalls){
			try {
				DeviceType = deviceType;
				Delay = delay;
				ReceiveCalls = receiveCalls;
			}catch(Exception ex){
				ProgramManager.ReportException("DeviceSetting", ex, true);
			}
		}
	}
}
