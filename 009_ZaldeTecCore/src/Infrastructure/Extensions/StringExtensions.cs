using System.Globalization;
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.Core.Infrastructure.Extensions;
public static class StringExtensions
{
    /// <summary>
    /// Format "dd.MM.yyyy" in any valid formats for dateTime.ToString()
    /// </summary>
    public static DateTime? ToDateTime(this string dateTime)
    {
        var culture = CultureInfo.CurrentCulture;
        string[] formats = [culture.DateTimeFormat.LongDatePattern, culture.DateTimeFormat.ShortDatePattern, culture.DateTimeFormat.FullDateTimePattern, culture.DateTimeFormat.RFC1123Pattern, culture.DateTimeFormat.SortableDateTimePattern, culture.DateTimeFormat.UniversalSortableDateTimePattern,
            "dd.MM.yyyy HH:mm:ss"];

        if (DateTime.TryParseExact(dateTime, formats, culture.DateTimeFormat, DateTimeStyles.AdjustToUniversal, out DateTime dt))
        {
            return dt;
        }

        // Cultures are tried in configured order and the first successful parse wins, so this
        // order decides how ambiguous day/month input is read.
        foreach (var supportedCulture in Configuration.Constants.SUPPORTED_CULTURES)
        {
            if (DateTime.TryParse(dateTime, supportedCulture, DateTimeStyles.AdjustToUniversal, out DateTime result))
            {
                return result;
            }
        }

        return default;
    }

    /// <summary>
    /// Checks if path corresponds to route, even if route is templated or not
    /// </summary>
    public static bool PathContainsRoute(this string path, string route)
    {
        int paramBeginIdx = route.IndexOf('{');
        if (paramBeginIdx > -1)
        {
            // in case of patch controller has multiple parameters: orderId, positionNum,  orders/Billing/B2B-000000001/5600
            //      route is: -> orders/Billing/{reference}/{id}/finish-order
            //      path is:  -> orders/Billing/B2B-000000001/5600/finish-order
            var startRoute = route[..paramBeginIdx];
            // Route "orders/Billing/{reference}/{id}/finish-order" gives start "orders/Billing/"
            // and end "/finish-order". With a '{' but no '}', LastIndexOf is -1, so endRoute is
            // the whole route.
            int paramEndIdx = route.LastIndexOf('}') + 1;
            var endRoute = route[paramEndIdx..];
            return path.Contains(startRoute) && path.Contains(endRoute);
        }
        else
        {
            return path.Contains(route);
        }
    }

    /// <summary>
    /// Replaces token in a given string with another string. Uses Ordinal comparer.
    /// </summary>
    /// <param name="oldString">Original string</param>
    /// <param name="oldSeparators">Original token</param>
    /// <param name="newSeparator">New string which should replace all tokens</param>
    public static string Replace(this string oldString, char[] oldSeparators, string newSeparator)
    {
        var substrings = oldString.Split(oldSeparators);
        return string.Join(newSeparator, substrings);
    }

    /// <summary>
    /// Removes every occurrence, compared ordinally. An empty stringToRemove throws.
    /// </summary>
    public static string Remove(this string oldString, string stringToRemove)
    {
        return oldString.Replace(stringToRemove, string.Empty);
    }

    /// <summary>
    /// Null stays null, and every U+0000 char is dropped.
    /// </summary>
    public static string RemoveZeroBytes(this string value)
    {
        // Res: https://learn.microsoft.com/en-us/dotnet/standard/base-types/best-practices-strings#searching-strings
        return value?.Replace("\0", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Works on a null receiver, because extension calls are static.
    /// </summary>
    public static bool IsNullOrEmptyString(this string str)
    {
        return string.IsNullOrEmpty(str);
    }

    /// <summary>
    /// Method has issues: if you call this method inside a cycle then the second time it will have
    /// inverted index, so starting replacing from the end, the your start index should be (length -  index) - 1
    /// </summary>
    public static string ReplaceAt(this string originalStr, string oldValue, string newValue, int startIndex, StringComparison comparison = StringComparison.Ordinal)
    {
        string replacedText = originalStr;
        if (originalStr.Contains(oldValue, comparison) // if current text contains value to be replaced
            && string.Equals(oldValue, originalStr.Substring(startIndex, oldValue.Length), comparison)) // and it is equal to provided value, check to omit shadow replacement
        {
            replacedText = originalStr.Remove(startIndex, oldValue.Length).Insert(startIndex, newValue);
        }

        return replacedText;
    }
    /// <summary>
    /// startIndex counts text elements, not chars. Example: in "👍ab", "a" is element 1 but char 2,
    /// because the emoji is a surrogate pair.
    /// </summary>
    public static string ReplaceAtByUnicodeCodePoints(this string originalStr, string oldValue, string newValue, int startIndex, StringComparison comparison = StringComparison.Ordinal)
    {
        string replacedText = originalStr;

        StringInfo si = new(originalStr);
        string newSI = si.SubstringByTextElements(startIndex, new StringInfo(oldValue).LengthInTextElements);

        if (originalStr.Contains(oldValue, comparison) // if current text contains value to be replaced
            && string.Equals(oldValue, newSI, comparison)) // and it is equal to provided value, check to omit shadow replacement
        {
            // Maps the element index back to its char offset for Remove/Insert.
            int substrIndex = StringInfo.ParseCombiningCharacters(originalStr)[startIndex];
            replacedText = originalStr.Remove(substrIndex, oldValue.Length).Insert(substrIndex, newValue);
        }

        return replacedText;
    }

    /// <summary>
    /// https://learn.microsoft.com/ru-ru/dotnet/standard/base-types/character-encoding-in-dotnet#characters-and-text-elements
    /// Replaces text one time at each provided index. Does smart replacement, if prev txt is ⚠️ and you want to replace with ⚠️⚠️⚠️
    /// It only update not replaced part of original txt
    /// </summary>
    /// <exception cref="ArgumentNullException"></exception>
    public static string ReplaceAtByUnicodeCodePoints(this string originalStr, string oldValue, string newValue, IEnumerable<int> startIndexes, StringComparison comparison = StringComparison.Ordinal)
    {
        ArgumentNullException.ThrowIfNull(startIndexes);

        // A single index skips de-duplication.
        if (startIndexes.Count() == 1)
        {
            return originalStr.ReplaceAtByUnicodeCodePoints(oldValue, newValue, startIndexes.First(), comparison);
        }

        string replacedStr = originalStr;
        int cummOffset = 0;

        // Ascending order lets each earlier replacement shift later indexes by a known amount.
        // Duplicates are dropped so no position is replaced twice.
        var uniqueIndexes = startIndexes.Distinct().Order();
        foreach (int startIndex in uniqueIndexes)
        {
            int correctedIndex = startIndex + cummOffset;
            string newStr = replacedStr.ReplaceAtByUnicodeCodePoints(oldValue, newValue, correctedIndex, comparison);
            // Running total of the length change. Example: "a-a-a" with "a" → "xy" at 0, 2, 4
            // gives offsets 0, 1, 2, so indexes 0, 3, 6 are used and the result is "xy-xy-xy".
            cummOffset = newStr.Length - replacedStr.Length + cummOffset;
            replacedStr = newStr;
        }

        return replacedStr;
    }

    /// <summary>
    /// Source (culture: Raw ordinal string comparison samples): https://learn.microsoft.com/en-us/dotnet/standard/globalization-localization/
    ///    - Я: on_edge.ToUpperInvariant - 'ON_EDGE', 5.3.1.ToUpperInvariant - '531'
    /// </summary>
    public static bool EqualsTrimmed(this string source, string value, StringComparison comparison = StringComparison.Ordinal)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(value);

        return string.Equals(source.Trim(), value.Trim(), comparison);
    }
}
