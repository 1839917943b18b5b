/*
 * Turns strings into typed values and extracts pieces of text. The untyped Parse tries DateTime,
 * long, decimal, double and bool in that order, falls back to the string itself, and picks a
 * culture through GlobalizationHelper when none is given. The typed Parse converts by a
 * DataSetFieldDataType and can return defaults on failure. The other members detect a date
 * pattern, escape regex characters, rename or match $variables, mask connection-string passwords
 * and take the token from an Authorization header.
 */
using Microsoft.Extensions.Primitives;
using ZaldeTec.Core.Enums;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldeTec.Core.Infrastructure.Helpers;

public static class Parser
{
    public static object Parse(this string value, CultureInfo? cultureInfo = null)
    {
        // Once a culture is found for the date probe, it is reused for the decimal and double
        // probes below, and their own lookups then do not run.
        if (cultureInfo == null) GlobalizationHelper.TryGetDateTimeCultureInfo(value, out cultureInfo);

        // Date comes first, so a string that parses as both a date and a number under this culture
        // is returned as a DateTime.
        if (cultureInfo != null && DateTime.TryParse(value, cultureInfo, out var resultDateTime))
        {
            return resultDateTime;
        }

        // long uses the current culture rather than cultureInfo, and it is tried before decimal so
        // that whole numbers stay integral: "42" gives a long, while "42.5" moves on.
        if (long.TryParse(value, out var resultLong))
        {
            return resultLong;
        }

        if (cultureInfo == null) GlobalizationHelper.TryGetDecimalCultureInfo(value, out cultureInfo);

        // Spaces are removed first, so space-grouped values such as "1 234,5" can parse under a
        // culture whose decimal separator is a comma.
        if (cultureInfo != null && decimal.TryParse(value.Replace(" ", ""), cultureInfo, out var resultDecimal))
        {
            return resultDecimal;
        }

        if (cultureInfo == null) GlobalizationHelper.TryGetDoubleCultureInfo(value, out cultureInfo);

        if (cultureInfo != null && double.TryParse(value, cultureInfo, out var resultDouble))
        {
            return resultDouble;
        }

        if (bool.TryParse(value, out var resultBool))
        {
            return resultBool;
        }

        // Anything that did not parse comes back as the original string, so callers must check the
        // runtime type.
        return value;
    }

    public static object Parse(this string value, DataSetFieldDataType dataType,
        bool useDefaultValueIfFail = false, CultureInfo? cultureInfo = null)
    {
        // Each case uses the throwing Parse. With useDefaultValueIfFail the exception is swallowed
        // and a type default is returned (0L, DateTime.MinValue, 0m, false); otherwise it is
        // rethrown unchanged.
        switch (dataType)
        {
            case DataSetFieldDataType.Numeric:

                // Numeric maps to long, parsed with the current culture; cultureInfo is not used
                // here.
                try { return long.Parse(value); }
                catch
                {
                    if (useDefaultValueIfFail) return 0L;
                    else throw;
                }
            case DataSetFieldDataType.DateTime:
            case DataSetFieldDataType.Time:

                // DateTime and Time are converted to UTC through AdjustToUniversal, whereas the
                // Date case below keeps the parsed kind.
                try { return DateTime.Parse(value, cultureInfo ?? GlobalizationHelper.GetDateTimeCultureInfo(value), DateTimeStyles.AdjustToUniversal); }
                catch
                {
                    if (useDefaultValueIfFail) return new DateTime();
                    else throw;
                }
            case DataSetFieldDataType.Date:

                try { return DateTime.Parse(value, cultureInfo ?? GlobalizationHelper.GetDateTimeCultureInfo(value)); }
                catch
                {
                    if (useDefaultValueIfFail) return new DateTime();
                    else throw;
                }
            case DataSetFieldDataType.Decimal:
                try { return decimal.Parse(value.Replace(" ", ""), cultureInfo ?? GlobalizationHelper.GetDecimalCultureInfo(value)); }
                catch
                {
                    if (useDefaultValueIfFail) return 0m;
                    else throw;
                }
            case DataSetFieldDataType.Boolean:

                try { return bool.Parse(value); }
                catch
                {
                    if (useDefaultValueIfFail) return false;
                    else throw;
                }

            // String and every other type come back unchanged.
            default: return value;
        }
    }

    public static bool TryGetDateTimePattern(this string dateTimeAsString, CultureInfo culture, out string result)
    {
        var cultureFormat = culture.DateTimeFormat;

        // Throws FormatException when the string is not a date in this culture, rather than
        // returning false.
        var dateTime = DateTime.Parse(dateTimeAsString, cultureFormat);

        // https://learn.microsoft.com/en-gb/dotnet/standard/base-types/standard-date-and-time-format-strings
        var availablePatterns = cultureFormat.GetAllDateTimePatterns().ToHashSet();

        // Adds up to 14 ISO-like patterns, with 'T' or a space between date and time and 0 to 6
        // fractional-second digits, each ending in the K offset specifier.
        for (int i = 0; i <= 1; i++)
        {
            for (var fLength = 0; fLength <= 6; fLength++)
            {
                var dt = i == 0 ? "T" : " ";
                var f = fLength == 0 ? string.Empty : "." + new string('f', fLength);

                availablePatterns.Add($"yyyy'-'MM'-'dd'{dt}'HH':'mm':'ss{f}K");
            }
        }

        foreach (var pattern in availablePatterns)
        {
            // A pattern counts only if formatting the parsed date with it yields just digits,
            // separators, T, Z, A, P, M and spaces, so patterns that print month or day names are
            // skipped.
            if (!Regex.IsMatch(dateTime.ToString(pattern, cultureFormat), "^[0-9.:/\\-+TZAPM ]+$"))
            {
                continue;
            }

            // Returns the first pattern, in set enumeration order, that parses the original input
            // exactly.
            if (DateTime.TryParseExact(dateTimeAsString, pattern, cultureFormat,
                DateTimeStyles.None, out var _))
            {
                result = pattern;
                return true;
            }
        }

        result = null;
        return false;
    }

    public static string GetConnectionStringWithoutPassword(string value)
    {
        // \S+ runs to the next whitespace, so "Server=x;Password=abc;Db=y" becomes
        // "Server=x;Password=", with the later settings removed as well.
        var regex = new Regex(@"Password=\S+");
        return regex.Replace(value, "Password=");
    }

    /// <summary>
    /// Escapes each distinct punctuation or symbol character once across the whole string, so
    /// "a.b+c" becomes "a\.b\+c". A character that already appears escaped is left as it is.
    /// </summary>
    public static string GetRegexSymbols(string text)
    {
        string tmpText = text;
        for (int i = 0; i < tmpText.Length; i++)
        {
            char c = tmpText[i];
            if ((char.IsPunctuation(c) || char.IsSymbol(c)) && !text.Contains($"\\{c}"))
            {
                text = text.Replace($"{c}", $"\\{c}");
            }
        }

        return text;
    }

    /// <summary>
    /// True if value parses as any of the listed types: Numeric as int, and Decimal as double after
    /// commas become dots. Other types never match, and an empty list gives false.
    /// </summary>
    public static bool IsNumber(this string value, params DataSetFieldDataType[] dataTypes)
    {
        foreach (var dataType in dataTypes)
        {
            var isNumber = false;

            switch (dataType)
            {
                case DataSetFieldDataType.Numeric:
                    isNumber = int.TryParse(value, out int _);
                    break;
                case DataSetFieldDataType.Decimal:
                    isNumber = double.TryParse(value.Replace(",", "."), out double _);
                    break;
                default:
                    break;
            }

            if (isNumber)
                return true;
        }

        return false;
    }


    public static string ReplaceCommaToDots(this string str) => str.Replace(",", ".");

    public static string GetReplacedVariableName(string inputString, string oldName, string newName)
    {
        // The boundary after the name stops "$ab" from matching inside "$abc". A name ending in
        // '-' uses \B instead, because after a non-word character \b would require a word
        // character to follow.
        return Regex.Replace(inputString, @$"{(oldName.Last() == '-' ? @"\$" + oldName + @"\B" : @"\$" + oldName + @"\b")}", $"${newName}");
    }

    public static bool IsMatchVariableName(string inputString, string name)
    {
        // Uses the same $name boundary rule as the rename above, but only tests whether a match
        // exists.
        return Regex.IsMatch(inputString, @$"{(name.Last() == '-' ? @"\$" + name + @"\B" : @"\$" + name + @"\b")}");
    }

    public static string? GetTokenFromAuthHeaderValueOrDefault(string? authorizationHeaderValue)
    {
        // Null or empty gives null; otherwise the result is the second space-separated part, so
        // "Bearer abc" gives "abc".
        if (string.IsNullOrEmpty(authorizationHeaderValue))
        {
            return null;
        }

        return GetSecondSpaceSeparatedPartOrDefault(authorizationHeaderValue);
    }

    public static string? GetTokenFromAuthHeaderValueOrDefault(StringValues authorizationHeaderValues)
    {
        // Only the first non-empty header value is examined, and later values are ignored even if
        // that one has no space.
        for (var i = 0; i < authorizationHeaderValues.Count; i++)
        {
            string? authorizationHeaderString = authorizationHeaderValues[i];
            if (!string.IsNullOrEmpty(authorizationHeaderString))
            {
                return GetSecondSpaceSeparatedPartOrDefault(authorizationHeaderString);
            }
        }

        return null;
    }

    private static string? GetSecondSpaceSeparatedPartOrDefault(string value)
    {
        // No space means no token. Text after a second space is dropped, so "Bearer abc def" gives
        // "abc", and "Bearer " gives an empty string.
        var firstIndexOfSpace = value.IndexOf(' ');
        if (firstIndexOfSpace < 0)
        {
            return null;
        }

        var startOfSecondPart = firstIndexOfSpace + 1;
        var secondIndexOfSpace = value.IndexOf(' ', startOfSecondPart);
        return secondIndexOfSpace < 0
            ? value[startOfSecondPart..]
            : value.Substring(startOfSecondPart, secondIndexOfSpace - startOfSecondPart);
    }
}
