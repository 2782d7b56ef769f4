/*
 * Holds a member's id and name, read as strings from the id and name keys of a JSON value.
 */
using System.Json;


namespace GarneMex.Callback
{
    public class CallbackMember
    {

        public string Id;
        public string Name;

        public CallbackMember(JsonValue json)
        {
            Id = ProgramManager.ParseJsonValue(json["id"]);
            Name = ProgramManager.ParseJsonValue(json["name"]);
        }

    }
}
