/*
 * JSON helpers shared by the API builders, plus a check on HTTP response codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneMex.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarneMex.Calls;

namespace GarneMex.Utility
{
    public class DataDeserializer
    {
        public DataDeserializer()
        {

        }


		/// <summary>
		/// Codes 200–299 count as working. Codes of 400 and above return false and are also logged
		/// and reported under BadResponseCodeKey. 1xx and 3xx codes, such as 304, return false with
		/// no log.
		/// </summary>
		public static bool HasWorkingResponseCode(IResponse res)
		{
			var statusCode = res.ResponseCode;

			if (statusCode >= 200 && statusCode < 300)
			{
				return true;
			}

            if (statusCode >= 400)
			{
				Console.WriteLine("Bad Response code : " + res.ResponseCode);
                ProgramManager.PrintException(new Exception("BadResponseCode " + res.ResponseCode.ToString()), KeyConstants.BadResponseCodeKey);
			}
			return false;
		}

        public static List<string> GetRobustList(string serialized)
        {
            if (String.IsNullOrEmpty(serialized))
            {
                return new List<string>() { };
            }
            else
            {
                // Expects a JSON object with a "data" array of strings, and a missing data key
                // makes the indexer throw KeyNotFoundException. Null or empty input returns an
                // empty list.
                var parsed = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(serialized);
                List<string> list = parsed["data"] as List<string>;
                return list;
            }

        }

        public static Dictionary<string, dynamic> Deserialize(string serialized)
        {
            if (String.IsNullOrEmpty(serialized))
            {
                return new Dictionary<string, dynamic>() { };
            }
            else
            {
                var dict = JsonConvert.DeserializeObject<Dictionary<String, dynamic>>(serialized);
                // The callers read a list of objects as List<Dictionary<string, string>>.
                foreach (var key in dict.Keys.ToList())
                {
                    var array = (object)dict[key] as JArray;
                    // All is true for an empty array, so [] becomes an empty list, while an array
                    // holding any non-object stays a JArray. Scalar property values become their
                    // string form, and nested values become compact JSON text.
                    if (array != null && array.All(item => item is JObject))
                    {
                        dict[key] = array.Select(item => ((JObject)item).Properties().ToDictionary(p => p.Name, p => p.Value is JValue ? (string)p.Value : p.Value.ToString(Formatting.None))).ToList();
                    }
                }
                return dict;
            }

        }
        /// <summary>
        /// Returns the dictionary as JSON text, or null when it has no entries.
        /// </summary>
        public static string DeserializeJson(Dictionary<string, string> json)
        {
            if (json.Count == 0)
            {
                return null;
            }
            else
            {
                return JsonConvert.SerializeObject(json);
            }

        }
    }
}
