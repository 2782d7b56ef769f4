/*
 * Sets one key in a baresip config file by replacing the first line whose key matches, or by
 * appending a line, then writes the whole file back; a missing file is created.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace baresipdotnet
{
    // baresip's config file: one "key<whitespace>value" a line, '#' comments
    public static class BaresipConfig
    {
        public static void ChangeParameter(string configFilePath, string key, string value)
        {
            List<string> lines = File.Exists(configFilePath) ? File.ReadAllLines(configFilePath).ToList() : new List<string>();
            string newLine = key + "\t\t" + value;
            // Compares the first token of each line, cut at the first space or tab. A
            // commented-out "#key" line does not match, so the new line is appended instead.
            int index = lines.FindIndex(l => l.Split(new[] { ' ', '\t' }, 2)[0] == key);
            if (index >= 0)
            {
                lines[index] = newLine;
            }
            else
            {
                lines.Add(newLine);
            }
            File.WriteAllLines(configFilePath, lines);
        }
    }
}
