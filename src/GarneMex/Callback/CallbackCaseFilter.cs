/*
 * Holds the callback case list's filter fields and turns them, plus a fixed newest-first order,
 * into JSON escaped for embedding in another JSON string. Callers set the public fields, then read
 * FilterAsString and OrderAsString when building a request.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneMex.Callback
{
    // The filter and paging state of the callback case list; its JSON goes inside a bundled_method_request string.
    public class CallbackCaseFilter
    {
        /// <summary>
        /// Static and writable, so a change only affects filters created afterwards, because Limit
        /// copies it at construction.
        /// </summary>
        public static int StandardLimit = 30;

        public string[] CaseStatus = new string[0];
        public string Id = "";
        public string MainContact = "";
        public string Owners = "";
        public string Reference = "";
        public string StandardDate = "all";
        public string StartDate = "";
        public string EndDate = "";
        public string[] Lists = new string[0];
        public int Limit = StandardLimit;

        public string FilterAsString()
        {
            return Escape(new Dictionary<string, object>
            {
                { "status", CaseStatus }, { "id", Id }, { "main_contact", MainContact }, { "owners", Owners },
                { "reference", Reference }, { "standard_date", StandardDate }, { "start_date", StartDate },
                { "end_date", EndDate }, { "lists", Lists }, { "limit", Limit }
            });
        }

        public string OrderAsString()
        {
            return Escape(new Dictionary<string, object> { { "order_by", "init_epoch" }, { "direction", "desc" } });
        }

        // The JSON as the inside of a JSON string literal
        private static string Escape(object value)
        {
            // JsonConvert.ToString quotes and escapes the serialized JSON, e.g. {"a":1} becomes
            // "{\"a\":1}" with outer quotes, which the next line strips to leave {\"a\":1}.
            string quoted = JsonConvert.ToString(JsonConvert.SerializeObject(value));
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
