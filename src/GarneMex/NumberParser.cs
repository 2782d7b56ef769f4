/*
 * Splits a phone number string into a country calling code and the remaining digits, returning
 * both in a ParsedNumber. Input longer than seven characters that starts with "+" or "00" is
 * treated as international: its leading digits are matched against the NANP codes, the single code
 * "7", the two-digit set and the three-digit set, in that order. Other input takes its prefix from
 * the caller's two-letter country code, looked up in the country-to-prefix map, with "SE" as the
 * default. The four tables are static readonly fields built once by the Get methods, and Parse
 * only reads them. A null number and any exception inside Parse both yield null.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace GarneMex
{

    /// <summary>
    /// Holds no state besides the four tables below. Static fields initialize in declaration order,
    /// but no Get method reads another field, so reordering them changes nothing.
    /// </summary>
    public static class NumberParser
    {
        /// <summary>
        /// Matched against the first two digits of an international number. None of these values
        /// equals the first two digits of any entry in ThreeDigitCodes ("42" and "59", for example,
        /// are absent here), so testing this set first never hides a listed three-digit code.
        /// </summary>
        public static readonly HashSet<string> TwoDigitCodes = GetTwoDigitCodes();
        /// <summary>
        /// Consulted only after the two-digit lookup has missed.
        /// </summary>
        public static readonly HashSet<string> ThreeDigitCodes = GetThreeDigitCodes();
        /// <summary>
        /// Entries are four characters so they can be compared directly with the first four digits.
        /// A number starting with 1 whose next three digits are not listed keeps the bare prefix
        /// "1".
        /// </summary>
        public static readonly HashSet<string> NanpCodes = GetNanpCodes(); //starts with "1" and then has a 3-digit area code
        /// <summary>
        /// Maps an upper-case two-letter country code to its calling code, without a plus sign. It
        /// is used only for numbers without an international prefix, and several keys share a
        /// value: "US" and "CA" both map to "1".
        /// </summary>
        public static readonly Dictionary<string,string> CcPrefix = GetCountryCodesToPrefixes();
        //https://en.wikipedia.org/wiki/List_of_country_calling_codes

        public static ParsedNumber Parse(string number, string CountryCode = "SE")
        {
            // Any exception in the body is passed to ProgramManager.ReportException, and the
            // method then returns null from its last line. An example is Substring running past
            // the end of a short digit string.
            try
            {
                // A null number is written to the console and returns null directly, without going
                // through the catch.
                if (number == null)
                {
                    Console.WriteLine("ParsedNumber->Parse trying to parse NULL number!!");
                    return null;
                }
                // A null country code falls back to "SE", which maps to "46". An unknown non-null
                // code is kept as given and simply leaves Prefix unassigned in the national
                // branch.
                if (CountryCode == null)
                {
                    CountryCode = "SE"; //default
                }
                // Built from the raw input before any cleaning. Every later non-null return hands
                // back this same object, carrying whichever of Prefix, Number and
                // HadInternationalPrefix its branch set.
                var nr = new ParsedNumber(number);
                bool hasIntPrefix = false;
                // The test measures the raw text, so spaces and dashes count toward the length.
                // "+46 70 1" has eight characters and counts as international, while "+4670" has
                // five and takes the national path despite its plus sign.
                if (number.Length > 7)
                {                    
                    if (number.StartsWith("+"))
                    {
                        hasIntPrefix = true;
                    } 
                    else if (number.StartsWith("00"))
                    {
                        hasIntPrefix = true; //same
                    }
                }
                // Keeps only characters for which Char.IsDigit is true, dropping plus signs,
                // spaces, dashes and parentheses. Digits inside brackets stay: "+46 (0)70-123"
                // becomes "46070123".
                number = new string(number.Where(ch => Char.IsDigit(ch)).ToArray());
                // Removes every leading zero, which strips both the "00" international prefix and
                // a national trunk zero. "0046701234" becomes "46701234", and "0701234" becomes
                // "701234".
                number = number.TrimStart('0');
                // Input with no digits, or only zeros, returns the ParsedNumber without this
                // method setting Prefix or Number, rather than returning null.
                if (string.IsNullOrEmpty(number))
                {
                    return nr;
                }          
                if (hasIntPrefix)
                { //has a specific country code based on the number itself


                    // Set before the table checks, so it stays true even when no table matches. In
                    // that case the fall-back return leaves Prefix and Number unassigned by this
                    // method.
                    nr.HadInternationalPrefix = true;
                    // A leading 1 is tried first as a four-digit NANP code, then as the bare code
                    // "1". "+1 242 555 0100" gives digits "12425550100", Prefix "1242" and Number
                    // "5550100". "+1 212 555 0100" gives Prefix "1" and Number "2125550100".
                    if (number[0] == '1')
                    {
                        // Needs at least four digits after trimming; with fewer, Substring throws
                        // and the call ends in the catch with a null result.
                        string threeDigit = number.Substring(0, 4);
                        if (NanpCodes.Contains(threeDigit))
                        {
                            nr.Prefix = threeDigit;
                            nr.Number = number.Substring(4);
                            return nr;
                        }
                        else
                        {
                            nr.Prefix = number.Substring(0, 1);
                            nr.Number = number.Substring(1);
                            return nr;
                        }
                    }
                    // Every number beginning with 7 takes the single-digit code "7", with no check
                    // of the digits that follow.
                    if (number[0] == '7')
                    {
                        nr.Prefix = number.Substring(0, 1);
                        nr.Number = number.Substring(1);
                        return nr;
                    }
                    // "+46 70 123 45 67" trims to "46701234567", matches "46", and yields Prefix
                    // "46" and Number "701234567".
                    if (TwoDigitCodes.Contains(number.Substring(0, 2)))
                    {
                        nr.Prefix = number.Substring(0, 2);
                        nr.Number = number.Substring(2);
                        return nr;
                    }
                    // "00358 40 123 4567" passes the length test and trims to "358401234567". It
                    // misses the two-digit set on "35", matches "358", and yields Number
                    // "401234567".
                    if (ThreeDigitCodes.Contains(number.Substring(0, 3)))
                    {
                        nr.Prefix = number.Substring(0, 3);
                        nr.Number = number.Substring(3);
                        return nr;
                    }
                    // Fall back
                    return nr;
                }
                else
                {
                    // Doesn't have international prefix                
                    nr.HadInternationalPrefix = false;
                    //We use CountryCode given or our own format
                    string prefix;
                    // Upper-casing lets "se" or "Se" match the "SE" key. NANP countries map to
                    // plain "1" here, so a national "JM" number gets Prefix "1", while the same
                    // number written as "+1 876 ..." gets "1876" from the international branch.
                    if (CcPrefix.TryGetValue(CountryCode.ToUpperInvariant(), out prefix))
                    {
                        nr.Prefix = prefix;
                    }
                    // Number is the whole trimmed digit string, with any trunk zero already gone.
                    // It is assigned even when the country lookup misses.
                    nr.Number = number;
                    return nr;
                }            
            }
            catch (Exception e) { ProgramManager.ReportException("NumberParser -> Parse", e, true); }
            // Reached only after the catch has run, since every branch of the try returns earlier.
            return null;
        }

        /// <summary>
        /// Builds the set behind TwoDigitCodes. Repeated literals such as "47" and "61" collapse
        /// into one entry, because HashSet.Add ignores a value already present. The set therefore
        /// holds fewer items than the list shows.
        /// </summary>
        public static HashSet<string> GetTwoDigitCodes()
            {
                return new HashSet<string>
            {
                "20",
                "27",
                "30",
                "31",
                "32",
                "33",
                "34",
                "36",
                "39",
                "40",
                "41",
                "43",
                "44",
                "45",
                "46",
                "47",
                "47",
                "48",
                "49",
                "51",
                "52",
                "53",
                "54",
                "55",
                "56",
                "57",
                "58",
                "60",
                "61",
                "61",
                "61",
                "62",
                "63",
                "64",
                "64",
                "65",
                "66",
                "81",
                "82",
                "84",
                "86",
                "90",
                "91",
                "92",
                "93",
                "94",
                "95",
                "98",
            };
            }

            /// <summary>
            /// Builds the set behind ThreeDigitCodes. Parse reaches these values only after the
            /// two-digit lookup misses, so a new entry whose first two digits are already in
            /// TwoDigitCodes would never match. "301", for example, would always be taken by "30".
            /// </summary>
            public static HashSet<string> GetThreeDigitCodes()
            {
                return new HashSet<string>
            {
                "211",
                "212",
                "212",
                "213",
                "216",
                "218",
                "220",
                "221",
                "222",
                "223",
                "224",
                "225",
                "226",
                "227",
                "228",
                "229",
                "230",
                "231",
                "232",
                "233",
                "234",
                "235",
                "236",
                "237",
                "238",
                "239",
                "240",
                "241",
                "242",
                "243",
                "244",
                "245",
                "246",
                "248",
                "249",
                "250",
                "251",
                "252",
                "253",
                "254",
                "255",
                "256",
                "257",
                "258",
                "260",
                "261",
                "262",
                "262",
                "263",
                "264",
                "265",
                "266",
                "267",
                "268",
                "269",
                "290",
                "291",
                "297",
                "298",
                "299",
                "350",
                "351",
                "352",
                "353",
                "354",
                "355",
                "356",
                "357",
                "358",
                "359",
                "370",
                "371",
                "372",
                "373",
                "374",
                "375",
                "376",
                "377",
                "378",
                "379",
                "380",
                "381",
                "382",
                "383",
                "385",
                "386",
                "387",
                "389",
                "420",
                "421",
                "423",
                "500",
                "501",
                "502",
                "503",
                "504",
                "505",
                "506",
                "507",
                "508",
                "509",
                "590",
                "590",
                "591",
                "592",
                "593",
                "595",
                "597",
                "598",
                "599",
                "599",
                "670",
                "672",
                "673",
                "674",
                "675",
                "676",
                "677",
                "678",
                "679",
                "680",
                "681",
                "682",
                "683",
                "685",
                "686",
                "687",
                "688",
                "689",
                "690",
                "691",
                "692",
                "850",
                "852",
                "853",
                "855",
                "856",
                "880",
                "886",
                "960",
                "961",
                "962",
                "963",
                "964",
                "965",
                "966",
                "967",
                "968",
                "970",
                "971",
                "972",
                "973",
                "974",
                "975",
                "976",
                "977",
                "992",
                "993",
                "994",
                "995",
                "996",
                "998",
            };
            }

            /// <summary>
            /// Builds the set behind NanpCodes. Each entry is "1" followed by a three-digit area
            /// code, four characters in all. An entry of any other length can never match, because
            /// Parse compares exactly four digits.
            /// </summary>
            public static HashSet<string> GetNanpCodes()
            {
                return new HashSet<string>
            {
                "1242",
                "1246",
                "1264",
                "1268",
                "1284",
                "1340",
                "1345",
                "1441",
                "1473",
                "1649",
                "1664",
                "1670",
                "1671",
                "1684",
                "1721",
                "1758",
                "1767",
                "1784",
                "1787",
                "1809",
                "1829",
                "1849",
                "1868",
                "1869",
                "1876",
                "1939",
            };
            }

            /// <summary>
            /// Builds CcPrefix, where values may repeat but keys must be distinct. The collection
            /// initializer calls Dictionary.Add, which throws on a repeated key and would make the
            /// static field initializer fail. Keys must also be upper case, since Parse upper-cases
            /// the caller's code before the lookup.
            /// </summary>
            public static Dictionary<string, string> GetCountryCodesToPrefixes()
            {
                return new Dictionary<string, string>
            {
                { "CA", "1" },
                { "US", "1" },
                { "KZ", "7" },
                { "RU", "7" },
                { "EG", "20" },
                { "ZA", "27" },
                { "GR", "30" },
                { "NL", "31" },
                { "BE", "32" },
                { "FR", "33" },
                { "ES", "34" },
                { "HU", "36" },
                { "IT", "39" },
                { "RO", "40" },
                { "CH", "41" },
                { "AT", "43" },
                { "GB", "44" },
                { "DK", "45" },
                { "SE", "46" },
                { "NO", "47" },
                { "SJ", "47" },
                { "PL", "48" },
                { "DE", "49" },
                { "PE", "51" },
                { "MX", "52" },
                { "CU", "53" },
                { "AR", "54" },
                { "BR", "55" },
                { "CL", "56" },
                { "CO", "57" },
                { "VE", "58" },
                { "MY", "60" },
                { "AU", "61" },
                { "CX", "61" },
                { "CC", "61" },
                { "ID", "62" },
                { "PH", "63" },
                { "NZ", "64" },
                { "PN", "64" },
                { "SG", "65" },
                { "TH", "66" },
                { "JP", "81" },
                { "KR", "82" },
                { "VN", "84" },
                { "CN", "86" },
                { "TR", "90" },
                { "IN", "91" },
                { "PK", "92" },
                { "AF", "93" },
                { "LK", "94" },
                { "MM", "95" },
                { "IR", "98" },
                { "SS", "211" },
                { "MA", "212" },
                { "EH", "212" },
                { "DZ", "213" },
                { "TN", "216" },
                { "LY", "218" },
                { "GM", "220" },
                { "SN", "221" },
                { "MR", "222" },
                { "ML", "223" },
                { "GN", "224" },
                { "CI", "225" },
                { "BF", "226" },
                { "NE", "227" },
                { "TG", "228" },
                { "BJ", "229" },
                { "MU", "230" },
                { "LR", "231" },
                { "SL", "232" },
                { "GH", "233" },
                { "NG", "234" },
                { "TD", "235" },
                { "CF", "236" },
                { "CM", "237" },
                { "CV", "238" },
                { "ST", "239" },
                { "GQ", "240" },
                { "GA", "241" },
                { "CG", "242" },
                { "CD", "243" },
                { "AO", "244" },
                { "GW", "245" },
                { "IO", "246" },
                { "SC", "248" },
                { "SD", "249" },
                { "RW", "250" },
                { "ET", "251" },
                { "SO", "252" },
                { "DJ", "253" },
                { "KE", "254" },
                { "TZ", "255" },
                { "UG", "256" },
                { "BI", "257" },
                { "MZ", "258" },
                { "ZM", "260" },
                { "MG", "261" },
                { "YT", "262" },
                { "RE", "262" },
                { "ZW", "263" },
                { "NA", "264" },
                { "MW", "265" },
                { "LS", "266" },
                { "BW", "267" },
                { "SZ", "268" },
                { "KM", "269" },
                { "SH", "290" },
                { "ER", "291" },
                { "AW", "297" },
                { "FO", "298" },
                { "GL", "299" },
                { "GI", "350" },
                { "PT", "351" },
                { "LU", "352" },
                { "IE", "353" },
                { "IS", "354" },
                { "AL", "355" },
                { "MT", "356" },
                { "CY", "357" },
                { "FI", "358" },
                { "BG", "359" },
                { "LT", "370" },
                { "LV", "371" },
                { "EE", "372" },
                { "MD", "373" },
                { "AM", "374" },
                { "BY", "375" },
                { "AD", "376" },
                { "MC", "377" },
                { "SM", "378" },
                { "VA", "379" },
                { "UA", "380" },
                { "RS", "381" },
                { "ME", "382" },
                { "XK", "383" },
                { "HR", "385" },
                { "SI", "386" },
                { "BA", "387" },
                { "MK", "389" },
                { "CZ", "420" },
                { "SK", "421" },
                { "LI", "423" },
                { "FK", "500" },
                { "BZ", "501" },
                { "GT", "502" },
                { "SV", "503" },
                { "HN", "504" },
                { "NI", "505" },
                { "CR", "506" },
                { "PA", "507" },
                { "PM", "508" },
                { "HT", "509" },
                { "BL", "590" },
                { "MF", "590" },
                { "BO", "591" },
                { "GY", "592" },
                { "EC", "593" },
                { "PY", "595" },
                { "SR", "597" },
                { "UY", "598" },
                { "CW", "599" },
                { "AN", "599" },
                { "TL", "670" },
                { "AQ", "672" },
                { "BN", "673" },
                { "NR", "674" },
                { "PG", "675" },
                { "TO", "676" },
                { "SB", "677" },
                { "VU", "678" },
                { "FJ", "679" },
                { "PW", "680" },
                { "WF", "681" },
                { "CK", "682" },
                { "NU", "683" },
                { "WS", "685" },
                { "KI", "686" },
                { "NC", "687" },
                { "TV", "688" },
                { "PF", "689" },
                { "TK", "690" },
                { "FM", "691" },
                { "MH", "692" },
                { "KP", "850" },
                { "HK", "852" },
                { "MO", "853" },
                { "KH", "855" },
                { "LA", "856" },
                { "BD", "880" },
                { "TW", "886" },
                { "MV", "960" },
                { "LB", "961" },
                { "JO", "962" },
                { "SY", "963" },
                { "IQ", "964" },
                { "KW", "965" },
                { "SA", "966" },
                { "YE", "967" },
                { "OM", "968" },
                { "PS", "970" },
                { "AE", "971" },
                { "IL", "972" },
                { "BH", "973" },
                { "QA", "974" },
                { "BT", "975" },
                { "MN", "976" },
                { "NP", "977" },
                { "TJ", "992" },
                { "TM", "993" },
                { "AZ", "994" },
                { "GE", "995" },
                { "KG", "996" },
                { "UZ", "998" },
                { "BS", "1" },
                { "BB", "1" },
                { "AI", "1" },
                { "AG", "1" },
                { "VG", "1" },
                { "VI", "1" },
                { "KY", "1" },
                { "BM", "1" },
                { "GD", "1" },
                { "TC", "1" },
                { "MS", "1" },
                { "MP", "1" },
                { "GU", "1" },
                { "AS", "1" },
                { "SX", "1" },
                { "LC", "1" },
                { "DM", "1" },
                { "VC", "1" },
                { "PR", "1" },
                { "DO", "1" },
                { "TT", "1" },
                { "KN", "1" },
                { "JM", "1" },
                { "GG", "44" },
                { "JE", "44" },
                { "IM", "44" },
            };
            }
        }

}
