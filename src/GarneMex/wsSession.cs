/*
 * Holds session details parsed from a JSON object: the id, the PBX rights, the PBX version and the
 * server time. The constructor fills these in order inside one try block. A failure, such as a
 * non-numeric version part, is reported and leaves the later fields at their defaults.
 * HasPbxVersion compares the parsed version numbers against a requested minimum.
 */
using System;
using System.Json;

namespace GarneMex
{
    public class wsSession
    {
        public string Id;
        public string[] PbxRights = new string[0];
        public string PbxVersion = "0.0.0";
        public int[] PbxVersionNumbers = new int[3];
        public int ServerTime;

        public wsSession(JsonValue parsedSession)
        {
            try
            {
                this.Id = ProgramManager.ParseJsonValue(parsedSession["id"]);
                if (parsedSession.ContainsKey("pbx_index_a"))
                {
                    String indexArray = ProgramManager.ParseJsonValue(parsedSession["pbx_index_a"]);
                    // The pbx_index_a value is a JSON array encoded as a string, so the string is
                    // parsed a second time to get the array.
                    JsonArray jArray = JsonValue.Parse(indexArray) as JsonArray;
                    this.PbxRights = new string[jArray.Count];
                    for (int i = 0; i < jArray.Count; i++)
                    {
                        this.PbxRights[i] = ProgramManager.ParseJsonValue(jArray[i]);
                    }
                }
                this.PbxVersion = parsedSession.ContainsKey("pbxversion") ? ProgramManager.ParseJsonValue(parsedSession["pbxversion"]) : "0.0.0";
                // Example: "5.12.0" yields {5, 12, 0}. The array length follows the number of
                // parts, so "5.12" yields only two entries.
                string[] versionSplit = PbxVersion.Split('.');
                this.PbxVersionNumbers = new int[versionSplit.Length];
                for (int i = 0; i < versionSplit.Length; i++)
                {
                    this.PbxVersionNumbers[i] = int.Parse(versionSplit[i]);
                }
                this.ServerTime = (int)parsedSession["server_time"];
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("wsSession constructor", ex);
            }
        }

        /// <summary>
        /// Returns true when the PBX version is at least the given version, comparing part by part.
        /// Examples with PBX 5.12.0: (5, 11) is true, because 11 &lt; 12 ends the loop; (5, 13) is
        /// false; (5) is true, because the request runs out first; (5, 12, 0, 1) is false, because
        /// the request has a fourth part that the PBX version lacks.
        /// </summary>
        public bool HasPbxVersion(params int[] versionNumbers)
        {
            int compareArrayLength = versionNumbers.Length;
            int pbxVersionArrayLength = PbxVersionNumbers.Length;
            int longestArrayLength = 0;
            if (pbxVersionArrayLength >= compareArrayLength)
            {
                longestArrayLength = pbxVersionArrayLength;
            }
            else
            {
                longestArrayLength = compareArrayLength;
            }
            for (int i = 0; i < longestArrayLength; i++)
            {
                if (compareArrayLength > i && pbxVersionArrayLength > i)
                {
                    if (versionNumbers[i] > PbxVersionNumbers[i])
                    {
                        return false;
                    }
                    else
                    {
                        if (versionNumbers[i] < PbxVersionNumbers[i])
                        {
                            break; //Done! All good, return true at the very bottom of the method.
                        }
                        else
                        {
                            //Continue with the next iteration....
                        }
                    }
                }
                else
                {
                    if (compareArrayLength <= i)
                    {
                        break; //Done! All good, return true at the very bottom of the method.
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
