/*
 * Parses key=value strings into a parameter dictionary; a null list gives an empty one.
 */
using System;
using System.Collections.Generic;

namespace GarneMex.Utility
{
    public static class ParameterBuilder
    {
        // ["key=value", ...] to a parameter dictionary.
        public static Dictionary<string, string> BuildParameterDict(List<string> list)
        {
            var parameters = new Dictionary<string, string>();
            if (list != null)
            {
                foreach (var item in list)
                {
                    var split = item.IndexOf('=');
                    // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c".
                    // Items without '=' or starting with it are skipped, and a repeated key keeps
                    // its last value.
                    if (split > 0)
                    {
                        parameters[item.Substring(0, split)] = item.Substring(split + 1);
                    }
                }
            }
            return parameters;
        }
    }
}
