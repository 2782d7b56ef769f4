/*
 * A phone contact with a display name and its numbers, where Number holds the first entry of the
 * array. NotifyChange asks ProgramManager to repopulate a contact popup for this contact, then
 * raises InvalidateEvent with a null argument.
 */
using System;

using GarneMex;
using Newtonsoft.Json.Linq;
using GarneMex.Contacts;

namespace GarneMex.Contacts {
    public class PhoneContact {

        public string Id = "";
        public string DisplayName = "";
        public string Number = "";
        public string[] Numbers;
        public string ImageUri;
        public string ThumbUri;
        public Object LowResImage;

        public event InvalidateDelegate InvalidateEvent;

        public PhoneContact(string id, string displayName, string[] numbers) {

            try {

                Id = id;
                DisplayName = displayName;
                // A null or empty array gives Number the value "", while Numbers keeps the array
                // as passed, which may be null.
                Number = numbers != null && numbers.Length > 0 ? numbers[0] : "";
                Numbers = numbers;


            } catch (Exception e) {
                ProgramManager.ReportException("PhoneContact Constructor", e, true);
            }

        }

        public void NotifyChange() {
            ProgramManager.PageExtensions.RepopulateContactPopupIfNeeded(this);

            // The null check skips raising the event when nothing has subscribed.
            if (InvalidateEvent != null) InvalidateEvent(null);
        }

        public override string ToString() {
            return "[PhoneNumber Name=" + DisplayName + ", Number=" + Number + "]";
        }

    }
}
