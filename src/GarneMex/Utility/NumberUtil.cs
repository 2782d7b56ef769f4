using System;
using PhoneNumbers;

namespace GarneMex.Utility
{
    public static class NumberUtil
    {
        // National format for a number of the given region, international otherwise; the input when it is no valid number.
        public static string GetNiceCandidateNumberSimpleCountry(string number, string country)
        {
            try
            {
                var util = PhoneNumberUtil.GetInstance();
                // Country is only the default region for numbers without a leading '+'; a '+'
                // prefix decides the region itself.
                var parsed = util.Parse(number, country);
                if (!util.IsValidNumber(parsed))
                    return number;
                // A Swedish number formats nationally with country "SE" and internationally with
                // "GB".
                return util.Format(parsed, util.GetRegionCodeForNumber(parsed) == country ? PhoneNumberFormat.NATIONAL : PhoneNumberFormat.INTERNATIONAL);
            }
            catch (NumberParseException)
            {
                return number;
            }
        }
    }
}
