/*
 * Holds a contact's presence as three strings set once by the constructor: the raw value, the
 * status and its display text.
 */
using GarneMex;
using Newtonsoft.Json.Linq;

namespace GarneMex.Contacts {
    public class ContactStatus {

        public string StatusRaw;
        public string Status;
        public string StatusText;

        public ContactStatus(string statusRaw, string status, string statusText) {

            StatusRaw = statusRaw;
            Status = status;
            StatusText = statusText;
        }
    }
}
