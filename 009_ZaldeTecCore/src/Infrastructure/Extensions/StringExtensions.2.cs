/*
 * String helpers for parsing dates across cultures, matching request paths against route
 * templates, splitting and rejoining, and replacing a substring only at a given position. The
 * position-based replacements come in a char-index form and a text-element form. The multi-index
 * form calls the single-index one repeatedly and tracks how far earlier replacements have shifted
 * the string.
 */
using System.Globalization;

using ZaldeTec.Core.Configuration;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Tries an exact parse first with the current culture's long date, short date, full, RFC1123,
    /// sortable and universal sortable patterns, plus a fixed day.month.year time pattern. If that
    /// fails, it tries a lenient parse in each supported culture in order and returns null when
    /// nothing parses. Both steps use AdjustToUniversal.
    /// </summary>
    public static DateTime? ToDateTime(this string dateTime)
    {
        CultureInfo currentCultureInfo = CultureInfo.CurrentCulture;
        string[] formats =
        [
            currentCultureInfo.DateTimeFormat.LongDatePattern,
            currentCultureInfo.DateTimeFormat.ShortDatePattern,
            currentCultureInfo.DateTimeFormat.FullDateTimePattern,
            currentCultureInfo.DateTimeFormat.RFC1123Pattern,
            currentCultureInfo.DateTimeFormat.SortableDateTimePattern,
            currentCultureInfo.DateTimeFormat.UniversalSortableDateTimePattern,
            "dd.MM.yyyy HH:mm:ss"
        ];

        if (DateTime.TryParseExact(
                dateTime,
                formats,
                currentCultureInfo.DateTimeFormat,
                DateTimeStyles.AdjustToUniversal,
                out DateTime resultDateTime))
        {
            return resultDateTime;
        }

        foreach (CultureInfo cultureInfo in Constants.SUPPORTED_CULTURES)
        {
            if (DateTime.TryParse(
                    dateTime,
                    cultureInfo,
                    DateTimeStyles.AdjustToUniversal,
                    out resultDateTime))
            {
                return resultDateTime;
            }
        }

        return null;
    }

    public static bool PathContainsRoute(this string path, string route)
    {
        // Only the first '{' and the last '}' matter. For "/api/users/{id}/roles", the path must
        // contain "/api/users/" and "/roles" in any order or position. With two placeholders, as
        // in "/a/{x}/b/{y}", the end part is empty, so only "/a/" is checked.
        int startRouteIndex = route.IndexOf('{');

        if (startRouteIndex > -1)
        {
            string routeStart = route[..startRouteIndex];
            int routeEndIndex = route.LastIndexOf('}') + 1;
            string routeEnd = route[routeEndIndex..route.Length];

            return path.Contains(routeStart) && path.Contains(routeEnd);
        }

        // A route without a placeholder is a plain substring test.
        return path.Contains(route);
    }

    /// <summary>
    /// Splits on any of the separator characters and rejoins with the new separator, keeping empty
    /// pieces: "a--b_c" with '-' and '_' and "." gives "a..b.c".
    /// </summary>
    public static string Replace(this string oldString, char[] oldSeparators, string newSeparator)
    {
        string[] oldArray = oldString.Split(oldSeparators);
        string newStrings = string.Join(newSeparator, oldArray);

        return newStrings;
    }

    public static string Remove(this string oldString, string stringToRemove)
    {
        // Removes every occurrence, not just the first; GetUserToken uses this to strip "Bearer ".
        string newString = oldString.Replace(stringToRemove, string.Empty);

        return newString;
    }

    public static bool IsNullOrEmptyString(this string str) => string.IsNullOrEmpty(str);

    /// <summary>
    /// Replaces oldValue only when it sits exactly at startIndex under the given comparison;
    /// otherwise the string comes back unchanged. For example, "abcabc" with "abc", "X" and 3 gives
    /// "abcX".
    /// </summary>
    public static string ReplaceAt(
        this string originalStr,
        string oldValue,
        string newValue,
        int startIndex,
        StringComparison comparison = StringComparison.Ordinal)
    {
        string newStr = originalStr;

        // The Contains test short-circuits, so Substring runs only when oldValue occurs somewhere
        // in the string. Substring then throws if startIndex plus oldValue's length runs past the
        // end.
        if (originalStr.Contains(oldValue, comparison) &&
            string.Equals(oldValue, originalStr.Substring(startIndex, oldValue.Length), comparison))
        {
            newStr = originalStr.Remove(startIndex, oldValue.Length).Insert(startIndex, newValue);
        }

        return newStr;
    }

    /// <summary>
    ///     Заменяет подстроку, находящуюся по индексу <paramref name="startIndex" />.
    ///     Замена происходит, если найденная по индексу подстрока соответствует <paramref name="oldValue" />.
    /// </summary>
    /// <param name="originalStr">Исходная строка.</param>
    /// <param name="oldValue">Заменяемая подстрока.</param>
    /// <param name="newValue">Новое значение.</param>
    /// <param name="startIndex">
    ///     Индекс текстового элемента в исходной строке, начиная с которого будет проверяться заменяемая подстрока.
    /// </param>
    /// <param name="comparison">Правило сравнения.</param>
    /// <returns>Замененная строка, или исходная строка, если подстрока не найдена.</returns>
    public static string ReplaceAtByUnicodeCodePoints(
        this string originalStr,
        string oldValue,
        string newValue,
        int startIndex,
        StringComparison comparison = StringComparison.Ordinal)
    {
        string newStr = originalStr;
        StringInfo originalStrInfo = new(originalStr);
        // Here startIndex counts text elements, not chars, and SubstringByTextElements throws when
        // it is out of range.
        string foundValue = originalStrInfo.SubstringByTextElements(
            startIndex,
            new StringInfo(oldValue).LengthInTextElements);

        if (originalStr.Contains(oldValue, comparison) &&
            string.Equals(oldValue, foundValue, comparison))
        {
            // Maps the text-element index to its char index. In "😀ab" the emoji is two chars, so
            // element 1 is char 2, and "a" is the one replaced.
            int realStartIndex = StringInfo.ParseCombiningCharacters(originalStr)[startIndex];
            newStr = originalStr.Remove(realStartIndex, oldValue.Length).Insert(realStartIndex, newValue);
        }

        return newStr;
    }

    /// <inheritdoc cref="ReplaceAtByUnicodeCodePoints(string,string,string,int,StringComparison)" />
    public static string ReplaceAtByUnicodeCodePoints(
        this string originalStr,
        string oldValue,
        string newValue,
        IEnumerable<int> startIndexes,
        StringComparison comparison = StringComparison.Ordinal)
    {
        // A null index list throws, and a single index takes the direct path.
        ArgumentNullException.ThrowIfNull(startIndexes);

        if (startIndexes.Count() == 1)
        {
            return originalStr.ReplaceAtByUnicodeCodePoints(oldValue, newValue, startIndexes.First(), comparison);
        }

        string newStr = originalStr;
        int offsetCounter = 0;

        // Indexes are processed in ascending order with duplicates removed. Each is shifted by
        // offsetCounter so that it still points at the intended spot after earlier replacements
        // have changed the length.
        foreach (int startIndex in startIndexes.Order().Distinct())
        {
            int realStartIndex = startIndex + offsetCounter;

            string safeStr = newStr.ReplaceAtByUnicodeCodePoints(
                oldValue,
                newValue,
                realStartIndex,
                comparison);

            // Accumulates the change in Length, and a replacement that did not match adds zero.
            // For "ab ab ab" with "ab" replaced by "xyz" at 0, 3 and 6: the first replacement sets
            // the offset to 1, so 3 becomes 4. The second sets it to 2, so 6 becomes 8, giving
            // "xyz xyz xyz".
            offsetCounter = safeStr.Length - newStr.Length + offsetCounter;
            newStr = safeStr;
        }

        return newStr;
    }

    /// <summary>
    ///     Определяет, имеет ли указанная строка то же самое значение, что и значение экземпляра с обрезкой,
    ///     и если да, указывает, какой тип сравнения следует использовать для метода.
    /// </summary>
    public static bool EqualsTrimmed(
        this string source,
        string value,
        StringComparison comparison = StringComparison.Ordinal
    )
    {
        // Both sides must be non-null. Leading and trailing whitespace is ignored on each side, so
        // "  abc " equals "abc".
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(value);

        return string.Equals(source.Trim(), value.Trim(), comparison);
    }
}
