/*
 * Splits an assembly name into a base name and a numeric suffix and formats it back with a
 * three-digit zero-padded suffix. ExtractFromString parses strings such as "SIGN-007"; on a failed
 * match or an exception it returns the default instance (empty name, suffix -1), which the
 * validity checks reject.
 */
using System.Runtime.CompilerServices;

namespace BraviLia
{
    public class AssemblyNameAndSuffix
    {
        public string Name = string.Empty;
        public int Suffix = -1;

        public AssemblyNameAndSuffix() { }

        public AssemblyNameAndSuffix(string nameOnly, int suffixOnly)
        {
            Name = nameOnly;
            Suffix = suffixOnly;
        }

        public bool IsSuffixWithinRange()
        {
            // The 1–999 range keeps the padded suffix at exactly three digits; a suffix of 0
            // parsed from "-000" is rejected.
            return Suffix >= 1 && Suffix <= 999;
        }

        public bool IsValidAssemblyNameAndSuffix()
        {
            return Name != null && Name != string.Empty && IsSuffixWithinRange();
        }

        public string ToAssemblyNameString()
        {
            if (IsValidAssemblyNameAndSuffix())
            {
                // Name "A" with Suffix 7 gives "A-007".
                return Name + '-' + Suffix.ToString().PadLeft(3, '0');
            }
            else
            {
                throw new System.Exception(string.Format("{0}: Invalid assembly name and/or suffix. \"Name = {1}, Suffix = {2}\"", SignsApp.GetCaller(), Name, Suffix));
            }
        }

        public static AssemblyNameAndSuffix ExtractFromString(string name)
        {
            try
            {
                var numberSubstring = @"(\d{3})";
                // The greedy (.*) stops at the last dash followed by three digits, and the pattern
                // is not anchored. "SIGN-A-012" gives "SIGN-A" and 12; "X-1234" gives "X" and 123.
                var findNumbersAfterDash = @"(.*)-" + numberSubstring;
                var expression = new System.Text.RegularExpressions.Regex(findNumbersAfterDash);
                var match = expression.Match(name);
                if (match.Success)
                {
                    var assemblyName = match.Groups[1].Value;
                    var assemblySuffix = int.Parse(match.Groups[2].Value);
                    return new AssemblyNameAndSuffix(assemblyName, assemblySuffix);
                }
                else
                {
                    Common.LogUtility.LogError(SignsApp.GetCaller() + ": Match failed. Assembly name = " + name);
                }
            }
            catch (System.Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            return new AssemblyNameAndSuffix();
        }
    }
}
