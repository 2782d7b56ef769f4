/*
 * Converts between Unix-second timestamps and local DateTime values, and renders them as short
 * display text or as the "yyyy-MM-dd HH:mm" text built by PBXDatabaseFormat.
 */
using System;

namespace GarneMex
{
    public class DateFormatter
    {
        public DateFormatter ()
        {
        }

        /// <summary>
        /// Shows the year only for other years, only the time for today's date, and otherwise day,
        /// month and time.
        /// </summary>
        public string SmartFormat (int timestamp) 
        {
            DateTime calltime = TimestampToDateTime (timestamp);
            DateTime today = DateTime.Today;
            if (today.Year != calltime.Year)
            {
                return calltime.ToString("d MMM yy HH:mm");
            }
            else if (today.Month == calltime.Month && today.Day == calltime.Day)
            {
                return calltime.ToString("HH:mm");
            }
            return calltime.ToString ("d MMM HH:mm");
        }

        /// <summary>
        /// Unparseable input is logged and returned unchanged; parsed values go through the shared
        /// ProgramManager.DateFormatter instance, not this one.
        /// </summary>
        public string SmartFormat (string timestamp)
        {
            int millisUntilFinished;
            if (!int.TryParse (timestamp, out millisUntilFinished)) {
                Console.WriteLine ("Failed to parse timestamp! " + timestamp);
                return timestamp;
            }

            return ProgramManager.DateFormatter.SmartFormat (millisUntilFinished);
        }

        public string PBXDatabaseFormat (DateTime dateTime)
        {
            return dateTime.Year.ToString () + "-" + AddPreZero (dateTime.Month) + "-" + AddPreZero (dateTime.Day) + " " + AddPreZero (dateTime.Hour) + ":" + AddPreZero (dateTime.Minute);
        }

        public DateTime TimestampToDateTime (string timestamp)
        {
            int millis;
            if (!int.TryParse (timestamp, out millis)) {
                Console.WriteLine ("Failed to parse timestamp! " + timestamp);
                // On parse failure the current time stands in, so callers cannot tell bad input
                // from now.
                return DateTime.Now;
            }

            return TimestampToDateTime (millis);
        }

        public DateTime TimestampToDateTime (int timestamp)
        {
            // The epoch has Unspecified kind, which ToLocalTime treats as UTC: 86400 gives
            // midnight UTC one day after the epoch, then shifted to local time.
            DateTime dt = new DateTime (1970, 1, 1, 0, 0, 0, 0);
            dt = dt.AddSeconds (timestamp).ToLocalTime ();
            return dt;
        }

        public int ConvertToUnixtime(DateTime utcTime)
        {
            // Subtraction ignores Kind, so the argument must already be UTC; the int cast drops
            // fractional seconds.
            int unixTime = (int)(utcTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, 0))).TotalSeconds;
            return unixTime;
        }

        private string AddPreZero (int number)
        {
            // Pads to two digits: 7 gives "07", 12 stays "12".
            if (number >= 10) {
                return number.ToString ();
            } else {
                return "0" + number.ToString ();
            }
        }
    }
}
