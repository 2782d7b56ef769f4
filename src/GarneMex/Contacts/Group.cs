/*
 * A contact group loaded from JSON or XML, whose natural order is by Name, plus a separate
 * comparer that orders groups by Priority. UpdateInfo refreshes an existing group from JSON in
 * place and is also what the JSON constructor uses.
 */
using System;
using System.Collections.Generic;
using System.Json;


using GarneMex;
using Newtonsoft.Json.Linq;

namespace GarneMex.Contacts {
    public class Group : IComparable<Group> {

        public string ID;
        public string Name;
        public int Priority;
        public bool Visible;

        /// <summary>
        /// Only Name is set; ID stays null, Priority 0 and Visible false.
        /// </summary>
        public Group(string name) {
            Name = name;
        }

        public Group(JsonValue json) {

            UpdateInfo(json);

        }

        public Group(XMLElement element) {
            ID = element.Attribute("id").Value();
            Name = element.Attribute("name").Value();
            Priority = element.Attribute("priority").ValueAsInt();
            Visible = element.Attribute("visible").ValueAsBool();
        }

        public void UpdateInfo(JsonValue json) {
            ID = ProgramManager.ParseJsonValue(json["id"]);
            Name = ProgramManager.ParseJsonValue(json["name"]);
            Priority = ProgramManager.ParseJsonValueToInt(json["priority"]);
            Visible = ProgramManager.ParseJsonValueToBool(json["visible"]);

        }


        public int CompareTo(Group b) {
            return Name.CompareTo(b.Name);
        }

    }

    public class SortGroupsOnPriority : IComparer<Group> {

        #region IComparer<Group> Members

        /// <summary>
        /// Ordering only happens when the smaller priority is above -1; otherwise the pair compares
        /// equal. Priorities 2 and 5 give -1, but 2 against -1 gives 0, and so does -1 against 2.
        /// </summary>
        public int Compare(Group a, Group b) {

            if (a.Priority > b.Priority && b.Priority > -1) {
                return 1;
            }
            if (a.Priority < b.Priority && a.Priority > -1) {
                return -1;
            }

            return 0;
        }

        #endregion

    }



}
