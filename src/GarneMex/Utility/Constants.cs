using System;

namespace GarneMex.Utility
{
    public static class Constants
    {
        // The user's region ("SE", ...), as MainHandler gives it.
        public static string CountryCode
        {
            // Falls back to "SE" when there is no MainHandler or it returns null.
            get { return ProgramManager.MainHandler?.GetCountryCode() ?? "SE"; }
        }
    }

    public static class KeyConstants
    {
        public const string BadResponseCodeKey = "BadResponseCode";
    }
}
