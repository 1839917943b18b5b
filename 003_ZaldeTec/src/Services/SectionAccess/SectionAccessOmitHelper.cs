/*
 * Matches omit entries against field aliases: a lone "*" entry omits everything, while other
 * entries are whole-string patterns where * is a wildcard.
 */
using System.Text.RegularExpressions;

namespace ZaldeTec.Services.SectionAccess;

public static class SectionAccessOmitHelper
{
    public static bool HasWildcardOmit(List<string> omits)
    {
        return omits.Exists(omit => omit == "*");
    }

    public static bool IsMatchOmit(string input, string pattern)
    {
        var regexPattern = Regex.Escape(pattern);
        // Example: "COST*" becomes "^COST.*$"; IsMatch is case-sensitive by default.
        regexPattern = regexPattern.Replace("\\*", ".*");
        regexPattern = "^" + regexPattern + "$";

        return Regex.IsMatch(input, regexPattern);
    }
}
