/*
 * Holds one status mapping read from a JSON object: five strings taken from the keys
 * mapping_description, parsed_profile, pbx_index, status_id and status_name.
 */
using System.Json;

using GarneMex;
using Newtonsoft.Json.Linq;

namespace GarneMex.Contacts
{
    public class StatusMapping
    {
        public string MappingDescription;
        public string ParsedProfile;
        /// <summary>
        /// Kept as a string; it is not converted to a number.
        /// </summary>
        public string PbxIndex;
        public string StatusId;
        public string StatusName;

        public StatusMapping(JsonValue json)
        {
            MappingDescription = ProgramManager.ParseJsonValue(json["mapping_description"]);
            ParsedProfile = ProgramManager.ParseJsonValue(json["parsed_profile"]);
            PbxIndex = ProgramManager.ParseJsonValue(json["pbx_index"]);
            StatusId = ProgramManager.ParseJsonValue(json["status_id"]);
            StatusName = ProgramManager.ParseJsonValue(json["status_name"]);
        }
    }
}
