/*
 * Two contact comparers for list sorting. One puts every contact whose Status is "offline" after
 * the rest and orders each side by Name; the other orders by Extension read as an integer.
 */
using System;
using System.Collections.Generic;

namespace GarneMex.Contacts {
    public class SortContactsOnStatus : IComparer<Contact> {

        public Dictionary<string, int> StatusPriority = new Dictionary<string, int>();

        public SortContactsOnStatus() {

            StatusPriority.Add("available", 1);
            StatusPriority.Add("busy", 1);
            StatusPriority.Add("offline", 6);
            StatusPriority.Add("ringing", 1);
            StatusPriority.Add("forward", 3);
            StatusPriority.Add("away", 4);
            StatusPriority.Add("", 7);

        }

        #region IComparer<Contact> Members

        /// <summary>
        /// Offline status decides before name, so an offline "Anna" sorts after an online "Zoe";
        /// within the same side the result follows string CompareTo on Name.
        /// </summary>
        public int Compare(Contact a, Contact b) {

            if (a.Status == "offline" && b.Status != "offline") {
                return 1;
            }
            if (a.Status != "offline" && b.Status == "offline") {
                return -1;
            }
            if (a.Name.CompareTo(b.Name) > 0) {
                return 1;
            }
            if (a.Name.CompareTo(b.Name) < 0) {
                return -1;
            }

            return 0;
        }

        #endregion

    }

    public class SortContactsOnExtension : IComparer<Contact> {

        #region IComparer<Contact> Members

        public int Compare(Contact a, Contact b) {

            int aInt, bInt;
            bool aParse = int.TryParse(a.Extension, out aInt);
            bool bParse = int.TryParse(b.Extension, out bInt);

            // Empty or null extensions map to 100000 and non-numeric ones to 10000, so "12" sorts
            // before "abc" (10000), which sorts before "" (100000); numeric extensions above 10000
            // sort after the non-numeric ones.
            if (String.IsNullOrEmpty(a.Extension)) aInt = 100000; else aInt = (aParse) ? aInt : 10000;
            if (String.IsNullOrEmpty(b.Extension)) bInt = 100000; else bInt = (bParse) ? bInt : 10000;

            if (aInt > bInt) {
                return 1;
            }
            if (aInt < bInt) {
                return -1;
            }

            return 0;
        }

        #endregion

    }
}
