/*
 * Small wrappers for building JSON text. MyJsonObject keeps key/value pairs in a list, and
 * MyJsonList collects those objects, or raw JsonValues, in a JsonArray. ToString on either
 * serializes through System.Json.
 */
using System.Json;
using System.Collections.Generic;

namespace GarneMex
{
    public class MyJsonList
    {
        JsonArray jsonArray = new JsonArray();

        public void Add(MyJsonObject jsonObject)
        {
            // Wraps the object's current pairs in a JsonObject at the time it is added.
            jsonArray.Add(new JsonObject(jsonObject.JsonList));
        }

        public void Add(JsonValue jsonValue)
        {
            jsonArray.Add(jsonValue);
        }
        public override string ToString()
        {
            return jsonArray.ToString();
        }

        public int Count()
        {
            return jsonArray.Count;
        }

        public void Clear()
        {
            jsonArray.Clear();
        }
    }

    public class MyJsonObject
    {
        List<KeyValuePair<string, JsonValue>> jsonList = new List<KeyValuePair<string, JsonValue>>();

        public List<KeyValuePair<string, JsonValue>> JsonList
        {
            get
            {
                return jsonList;
            }
        }
        public void Add(string name, JsonValue value)
        {
            jsonList.Add(new KeyValuePair<string, JsonValue>(name, value));
        }

        public override string ToString()
        {
            return new JsonObject(jsonList).ToString();
        }
    }
}
