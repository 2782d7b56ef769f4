/*
 * Holds one softphone account's settings, filled either from a stored XML element or from a JSON
 * device record, and keeps the raw JSON of the last applied record so that an unchanged update can
 * be skipped.
 */
using System;
using System.Json;
using System.Web;

namespace GarneMex.SoftphoneManager {
	public class SoftphoneDevice {

        /// <summary>
        /// Serialized form of the last JSON record applied by UpdateInfo; it stays null when the
        /// object was built from XML, so the first UpdateInfo on such an object always applies.
        /// </summary>
        private string jsonString;
        public string JsonString { get { return jsonString; } }

        public string realm;
        public string bindport;
        public string tlsbindport;
        public string websocket_port;
        public string websocketsecure_port;
        public string name;
		public string secret;
		public string description;
		public bool dialto_disabled;
		public bool has_video;
		public bool has_intercom;
		public bool is_ns;
		public bool rtp_encryption;

		/// <summary>
		/// Reads each attribute by the same names SetMyXMLDevice writes, with flags converted by
		/// ValueAsBool rather than by the yes/1 rules UpdateInfo uses.
		/// </summary>
		public SoftphoneDevice(XMLElement device)
		{
			realm = device.Attribute ("realm").Value ();
			bindport = device.Attribute ("bindport").Value ();
			tlsbindport = device.Attribute ("tlsbindport").Value ();
            websocket_port = device.Attribute("websocket_port").Value();
            websocketsecure_port = device.Attribute("websocketsecure_port").Value();
            name = device.Attribute ("name").Value ();
			secret = device.Attribute("secret").Value ();
			description = device.Attribute ("description").Value ();
			dialto_disabled = device.Attribute ("dialto_disabled").ValueAsBool ();
			has_video = device.Attribute ("has_video").ValueAsBool ();
			has_intercom = device.Attribute ("has_intercom").ValueAsBool ();
			is_ns = device.Attribute ("is_ns").ValueAsBool ();
			rtp_encryption = device.Attribute ("rtp_encryption").ValueAsBool ();
		}

        public SoftphoneDevice(JsonValue device)
        {
            UpdateInfo(device);
        }

        /// <summary>
        /// Plain string comparison against the stored JSON; a device built from XML reports any
        /// non-null string as changed.
        /// </summary>
        public bool HasChanged(string newString)
        {
            if (jsonString != newString)
            {
                return true;
            }
            return false;
        }

        public void UpdateInfo(JsonValue device)
        {
            try
            {
                string deviceString = ProgramManager.ParseJsonValue(device);
                // Returns before touching any field when the record is identical, so repeated
                // downloads of the same data change nothing.
                if (jsonString != null && jsonString == deviceString) { return; }
                // Stored before the fields are read, so if a later key lookup throws, the caught
                // exception leaves some fields updated and the same string will be skipped next
                // time.
                jsonString = deviceString;
                realm = ProgramManager.ParseJsonValue(device["realm"]);
                bindport = ProgramManager.ParseJsonValue(device["bindport"]);
                tlsbindport = ProgramManager.ParseJsonValue(device["tlsbindport"]);
                websocket_port = ProgramManager.ParseJsonValue(device["websocket_port"]);
                websocketsecure_port = ProgramManager.ParseJsonValue(device["websocketsecure_port"]);
                name = ProgramManager.ParseJsonValue(device["name"]);
                secret = ProgramManager.ParseJsonValue(device["secret"]);
                description = ProgramManager.ParseJsonValue(device["description"]);
                // JSON flags use two encodings: these three are true for "yes" in any case, e.g.
                // "Yes" gives true, while has_video and has_intercom need exactly "1".
                dialto_disabled = ProgramManager.ParseJsonValue(device["dialto_disabled"]).ToLower() == "yes";
                has_video = ProgramManager.ParseJsonValue(device["has_video"]) == "1";
                has_intercom = ProgramManager.ParseJsonValue(device["has_intercom"]) == "1";
                is_ns = ProgramManager.ParseJsonValue(device["is_ns"]).ToLower() == "yes";
                rtp_encryption = ProgramManager.ParseJsonValue(device["rtp_encryption"]).ToLower() == "yes";
            } catch (Exception e)
            {
                ProgramManager.ReportException("SofphoneDevice UpdateInfo", e, true);
            }
        }
    }
}
