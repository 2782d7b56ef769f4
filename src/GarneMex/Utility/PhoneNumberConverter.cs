/*
 * Validates a phone number with libphonenumber and returns it in E.164 form together with the
 * region that was passed in. Returns null when the number cannot be parsed or is not valid.
 */
using System;
using PhoneNumbers;

namespace GarneMex.Utility
{
    public static class PhoneNumberConverter
    {
        public class CandidateNumber
        {
            public string Normalized;
            public string Country;
        }

        // A valid number in E.164 (Normalized) with the region to show it for, or null.
        public static CandidateNumber GetCandidateNumberFromE164(string e164, string country)
        {
            try
            {
                var util = PhoneNumberUtil.GetInstance();
                // The region only matters for numbers without a leading +; Country in the result
                // is this input, not the number's own region.
                var parsed = util.Parse(e164, country);
                if (!util.IsValidNumber(parsed))
                    return null;
                return new CandidateNumber { Normalized = util.Format(parsed, PhoneNumberFormat.E164), Country = country };
            }
            catch (NumberParseException)
            {
                return null;
            }
        }
    }
}
