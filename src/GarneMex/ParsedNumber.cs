/*
 * Holds a phone number split into a prefix and a number, together with the raw input it came from
 * and whether that input carried an international prefix. Equality and hashing use only Prefix and
 * Number.
 */
namespace GarneMex
{
    public class ParsedNumber
    {
        public readonly string Input;
        public bool HadInternationalPrefix;
        public string Prefix, Number;

        public ParsedNumber(string input)
        {
            Input = input;
        }

        public override string ToString()
        {
            // For example, with the international flag set, Prefix "45" and Number "1234", this
            // gives "[INT]45 _ 1234".
            return "[" + (HadInternationalPrefix ? "INT" : "DOM") + "]" + Prefix + " _ " + Number;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is ParsedNumber))
            {
                return false;
            }
            var rhs = (ParsedNumber)obj;
            // Input and HadInternationalPrefix are ignored, so the same prefix and number parsed
            // with and without an international prefix compare equal.
            return rhs.Prefix == Prefix && rhs.Number == Number;
        }

        public override int GetHashCode()
        {
            // Null fields hash like "", which keeps equal objects hashing equally; unchecked lets
            // the multiply wrap on overflow instead of throwing.
            int prefix = (Prefix ?? "").GetHashCode();
            int number = (Number ?? "").GetHashCode();
            return unchecked(prefix * 31 + number);
        }
    }
}
