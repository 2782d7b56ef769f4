/*
 * Holds one contact's details, filled either from a JSON object or by copying another Contact, and
 * answers phone-number lookups and name searches. The JSON constructor runs UpdateInfo before
 * setting Init, so the first fill sends no change notification. Later updates call NotifyChange,
 * which refreshes the contact popup and raises InvalidateEvent. UpdateInfo skips all work when the
 * serialized JSON equals the last text it applied. GroupsID and Fields are rebuilt while locked on
 * the lists themselves, and the cached number list is emptied on each update so that GetAllNumbers
 * rebuilds it from the new Fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Json;

namespace GarneMex.Contacts
{
    public class Contact : IComparable<Contact>
    {
		/// <summary>
		/// Serialized text of the last JSON that UpdateInfo accepted, used to skip identical
		/// updates. It is null until the first JSON update, and the overload that copies another
		/// Contact leaves it unchanged.
		/// </summary>
		string jsonString = null;

        public event InvalidateDelegate InvalidateEvent;

        /// <summary>
        /// Stays false while the JSON constructor runs UpdateInfo, so no notification fires during
        /// construction. The Contact(string) constructor never sets it, so updates to such a
        /// contact never call NotifyChange.
        /// </summary>
        public bool Init = false;

		public string ID = "";

		public string Extension = "";
		public string Name = "";
		public string Givenname = "";
		public string Surname = "";
		public bool Favorite = false;
        public string Notice = "";
		public string StatusRaw = "";
		public string Status = "";
		public string StatusText = "";

        string returnTime = "";
        /// <summary>
        /// Reads "" while Status is "forward", mirroring ForwardNumber, which reads "" unless
        /// Status is "forward". The setter stores the value whatever the status is.
        /// </summary>
        public string ReturnTime
        {
            get
            {
                if (this.Status == "forward")
                    return "";

                return returnTime;
            }
            set
            {
                returnTime = value;
            }
        }
        /// <summary>
        /// Text of an integer epoch that ConvertReturnTime turns into the formatted return time. It
        /// stays null when the JSON lacks the key, and it keeps its old value when a later update
        /// omits the key.
        /// </summary>
        public string ReturnTimeEpoch = null;

        string forwardNumber = "";
        public string ForwardNumber
        {
            get
            {
                if (this.Status != "forward")
                    return "";
                return forwardNumber;
            }
            set
            {
                forwardNumber = value;
            }
        }

        public int ParkedCalls = 0;
		public bool VoiceMail = false;
		public string DeviceProfile = "";
        public string OutgoingNumber = "";
        public string SettingsProfile = "0";
        public string ProfileName = "";
        public bool FollowPBXStatus = false;
        public bool UseCallInfo = false;
        public string LastForward = "";
        public List<string> MEDeviceID = new List<string>();
        public string PhotoFileName = "";
        public string AllMesDirectToExt = null;
        public object ListImage = null;// Used to preserve the loaded state of the image on a list contact

        public List<string> GroupsID = new List<string>();
        public List<Field> Fields = new List<Field>();
        public string Owner = "";
        public List<KeyValuePair<string, string>> StatusMappings = null;

		public Contact(string id)
		{
			ID = id;
		}

		public Contact(JsonValue json)
		{
			string text = ProgramManager.ParseJsonValue(json);
			System.Console.WriteLine("------ Contact ------");
			System.Console.WriteLine(text);

			UpdateInfo(json);

            Init = true;
        }

		/// <summary>
		/// Returns true only when the JSON differed from the last one and every step succeeded. It
		/// returns false for identical input, and also when a step throws, after the exception is
		/// reported. Keys read without a ContainsKey check are expected to be present.
		/// </summary>
		public bool UpdateInfo(JsonValue json)
        {
            try
            {
                string text = ProgramManager.ParseJsonValue(json);
                System.Console.WriteLine("------ UpdateInfo ------");
                System.Console.WriteLine(text);

                // Check to see if the update json string is the same as the old one and return without updating if it is
                if (jsonString != null && jsonString == text)
                    return false;
                // The text is stored before any field is parsed. If a later step throws, sending
                // the same JSON again counts as unchanged and is skipped, even though some fields
                // were only partly updated.
                jsonString = text;

                ID = ProgramManager.ParseJsonValue(json["id"]);
                Extension = ProgramManager.ParseJsonValue(json["extension"]);
                Favorite = ProgramManager.ParseJsonValueToBool(json["favorite"]);
                Name = ProgramManager.ParseJsonValue(json["name"]);
                Givenname = json.ContainsKey("givenname") ? ProgramManager.ParseJsonValue(json["givenname"]) : "";
                Surname = json.ContainsKey("surname") ? ProgramManager.ParseJsonValue(json["surname"]) : "";
                Notice = ProgramManager.ParseJsonValue(json["notice"]);
                StatusRaw = ProgramManager.ParseJsonValue(json["status_raw"]);
                Status = ProgramManager.ParseJsonValue(json["status"]);
                StatusText = ProgramManager.ParseJsonValue(json["status_text"]);
                ForwardNumber = ProgramManager.ParseJsonValue(json["forward_number"]);
                LastForward = ProgramManager.ParseJsonValue(json["last_forward"]);
                // The raw text is stored first. ConvertReturnTime then replaces it with the
                // formatted epoch, so the raw value remains only when the epoch is missing, is not
                // an int, or formats to "".
                ReturnTime = ProgramManager.ParseJsonValue(json["return_time"]);
                if (json.ContainsKey("return_time_epoch"))
                {
                    ReturnTimeEpoch = ProgramManager.ParseJsonValue(json["return_time_epoch"]);
                }
                ConvertReturnTime();
                ParkedCalls = ProgramManager.ParseJsonValueToInt(json["parkedcalls"]);
                VoiceMail = ProgramManager.ParseJsonValueToBool(json["voicemail"]);
                if (json.ContainsKey("device_profile"))
                {
                    DeviceProfile = ProgramManager.ParseJsonValue(json["device_profile"]);
                }
                if (json.ContainsKey("settings_profile"))
                {
                    SettingsProfile = ProgramManager.ParseJsonValue(json["settings_profile"]);
                    // profile_name is read only inside the settings_profile check, so both keys
                    // are expected to arrive together.
                    ProfileName = ProgramManager.ParseJsonValue(json["profile_name"]);
                }
                if (json.ContainsKey("photo_filename"))
                {
                    string newFileName = ProgramManager.ParseJsonValue(json["photo_filename"]);

                    // Delete old photo if the photo changed
                    if (!String.IsNullOrEmpty(PhotoFileName) && PhotoFileName != newFileName)
                    {
                        if (ID.StartsWith("extension"))
                            ProgramManager.MainHandler.DeleteImage(MainHandler.ImageFolder.userphoto, PhotoFileName);
                        else
                            ProgramManager.MainHandler.DeleteImage(MainHandler.ImageFolder.phonebookphoto, PhotoFileName);

                        ListImage = null;
                    }

                    PhotoFileName = newFileName;
                }

                if (json.ContainsKey("owner"))
                {
                    Owner = ProgramManager.ParseJsonValue(json["owner"]);
                }

                // Both lists are cleared and refilled in place under their own lock.
                // GetFirstNumber and GetAllNumbers take the same lock on Fields, so they never see
                // a half-filled list.
                lock (GroupsID)
                {
                    GroupsID.Clear();
                    foreach (JsonValue jsonGroup in json["groups"])
                    {
                        GroupsID.Add(ProgramManager.ParseJsonValue(jsonGroup["id"]));
                    }
                }

                lock (Fields)
                {
                    Fields.Clear();

                    foreach (JsonValue jsonField in json["fields"])
                    {
                        Fields.Add(new Field(jsonField));
                    }
                }

                // An empty cache is what tells GetAllNumbers to rescan Fields, so clearing it here
                // makes the next call reflect the new fields.
                if (allNumbers != null)
                {
                    allNumbers.Clear();
                }

                if (Init)
                {
                    NotifyChange();
                }

                return true;
            }
            catch (Exception exception)
            {
                ProgramManager.ReportException("Contact UpdateInfo", exception, true);
                return false;
            }
        }

        /// <summary>
        /// Copies another contact's values with no change check and without deleting the old photo
        /// file. Owner and ProfileName are not copied. GroupsID and Fields are taken by reference,
        /// so afterwards both contacts share those lists and their locks. Errors are reported, not
        /// thrown.
        /// </summary>
        public void UpdateInfo(Contact contact)
        {
            try
            {
                ID = contact.ID;
                Extension = contact.Extension;
                Favorite = contact.Favorite;
                Name = contact.Name;
                Givenname = contact.Givenname;
                Surname = contact.Surname;
                Notice = contact.Notice;
                StatusRaw = contact.StatusRaw;
                Status = contact.Status;
                StatusText = contact.StatusText;
                // Both properties are read through their getters, which hide one of the two values
                // depending on the source's Status. The hidden value therefore arrives here as "".
                ForwardNumber = contact.ForwardNumber;
                LastForward = contact.LastForward;
                ReturnTime = contact.ReturnTime;
                ReturnTimeEpoch = contact.ReturnTimeEpoch;
                ConvertReturnTime();
                ParkedCalls = contact.ParkedCalls;
                VoiceMail = contact.VoiceMail;
                DeviceProfile = contact.DeviceProfile;
                SettingsProfile = contact.SettingsProfile;

                if (!String.IsNullOrEmpty(PhotoFileName) && PhotoFileName != contact.PhotoFileName)
                {
                    ListImage = null;
                }
                PhotoFileName = contact.PhotoFileName;

                GroupsID = contact.GroupsID;
                Fields = contact.Fields;

                if (allNumbers != null)
                {
                    allNumbers.Clear();
                }
                if (Init)
                {
                    NotifyChange();
                }
            }
            catch (Exception exception)
            {
                ProgramManager.ReportException("Contact UpdateInfo", exception, true);
            }
        }

        /// <summary>
        /// Refreshes the contact popup first, then raises InvalidateEvent with a null argument if
        /// any handler is attached.
        /// </summary>
        public void NotifyChange()
        {
            ProgramManager.PageExtensions.RepopulateContactPopupIfNeeded(this);

            if (InvalidateEvent != null)
                InvalidateEvent(null);
        }

        /// <summary>
        /// Orders contacts by Name, using the culture-sensitive string.CompareTo.
        /// </summary>
        public int CompareTo(Contact b)
        {
            return this.Name.CompareTo(b.Name);
        }

        /// <summary>
        /// Returns the Data of the first field whose Type is "number", in the order of Fields, or
        /// "" when there is no such field.
        /// </summary>
        public string GetFirstNumber()
        {
            string number = "";

            lock (Fields)
            {
                foreach (var field in Fields)
                {
                    if (field.Type == "number")
                    {
                        number = field.Data;
                        break;
                    }
                }
            }

            return number;
        }

        List<string> allNumbers = null;
        /// <summary>
        /// Builds the cache on first use from the Data of every "number" field, in the order of
        /// Fields, and returns a copy so callers cannot change the cache. When Fields has no number
        /// fields, the cache stays empty and Fields is scanned again on every call.
        /// </summary>
        public List<string> GetAllNumbers()
        {
            if (allNumbers == null)
            {
                allNumbers = new List<string>();
            }

            lock (Fields)
            {
                if (allNumbers.Count == 0)
                {
                    foreach (var field in Fields)
                    {
                        if (field.Type == "number")
                        {
                            allNumbers.Add(field.Data);
                        }
                    }
                }
            }

            return allNumbers.ToList();
        }

        public string GetNumberToCall()
        {
            // The extension wins over any number field. For example, Extension "204" returns
            // "204", while an empty Extension falls back to the first number field, or "" if there
            // is none.
            if (!String.IsNullOrEmpty(Extension))
                return Extension;

            return GetFirstNumber();
        }

        /// <summary>
        /// Does nothing when the epoch is null, does not parse as an int (for example, it has a
        /// decimal point or exceeds the int range), or formats to "". It writes the backing field
        /// directly, so the result does not depend on Status.
        /// </summary>
        public void ConvertReturnTime()
        {
            if (ReturnTimeEpoch != null)
            {
                int returnTime;
                if (int.TryParse(this.ReturnTimeEpoch, out returnTime))
                {
                    string formattedTime = ProgramManager.DateFormatter.SmartFormat(returnTime);
                    if (formattedTime != "")
                    {
                        this.returnTime = formattedTime;
                    }
                }
           }
        }

        /// <summary>
        /// Splits the search on single spaces, and every term must match Name, Givenname or
        /// Surname. A term can match at the start of the text, or after a space, tab, underscore or
        /// hyphen, ignoring case. For example, "jo sm" matches "Anna-Jo Smith". Terms may match
        /// different names, and repeated spaces give empty terms that match any non-empty name.
        /// </summary>
        public bool NameMatchesSearch(string search)
        {
            if (string.IsNullOrWhiteSpace(search))
                return false;

            string[] searchTermsArray = search.Split(' ');

            int matchCount = 0;
            foreach (string searchTerm in searchTermsArray)
            {
                // Escaping makes regex characters in the term, such as "+" or ".", match only
                // themselves.
                string _searchTerm = Regex.Escape(searchTerm);
                Regex regex = new Regex(@"(?i)^(" + _searchTerm + "|.*[ \t_\\-]+" + _searchTerm + ").*");
                if (((!String.IsNullOrEmpty(Name) && regex.IsMatch(Name))) ||
                    ((!String.IsNullOrEmpty(Givenname) && regex.IsMatch(Givenname))) ||
                    ((!String.IsNullOrEmpty(Surname) && regex.IsMatch(Surname))))
                {
                    matchCount++;
                }
            }

            // matchCount counts terms, so it can never exceed the number of terms. Reaching that
            // number means every term matched.
            if (matchCount >= searchTermsArray.Length)
            {
                return true;
            }

            return false;
        }
    }
}
