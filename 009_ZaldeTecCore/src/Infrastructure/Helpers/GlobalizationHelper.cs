/*
 * Detects which of the configured supported cultures can parse a string as a date, double or
 * decimal, and formats dates as ISO 8601 text. Each Try method walks SUPPORTED_CULTURES in order
 * and returns the first culture that parses, so the order of that list decides ambiguous input.
 * The Get variants call the Try method and throw FormatException when no culture matches.
 * TryParseExtract instead parses dates exactly against every pattern exposed by the culture's
 * DateTimeFormatInfo.
 */
using ZaldeTec.Core.Configuration;

using System.Globalization;

using System.Reflection;

namespace ZaldeTec.Core.Infrastructure.Helpers;

/// <summary>
/// Содержит методы расширения для преобразования данных
/// </summary>
public static class GlobalizationHelper
{
    private static string GetFormatExceptionMessage(string typeName, string value)
        => $"Invalid {typeName} format: '{value}'.";

    public static bool TryGetDateTimeCultureInfo(this string input, out CultureInfo result)
    {
        // Only whether the text parses is tested; the parsed value is discarded, and the caller
        // must parse again with the returned culture.
        foreach (var culture in Configuration.Constants.SUPPORTED_CULTURES)
        {
            // проверяем что строку можно преобразовать в дату с соответствующей локализацией
            if (DateTime.TryParse(input, culture, DateTimeStyles.None, out _))
            {
                result = culture;
                return true;
            }
        }

        result = null;
        return false;
    }

    /// <exception cref="FormatException"></exception>
    public static CultureInfo GetDateTimeCultureInfo(this string input)
    {
        if(!input.TryGetDateTimeCultureInfo(out var result))
            throw new FormatException(GetFormatExceptionMessage(nameof(DateTime), input));

        return result;
    }

    public static bool TryParseExtract(this string @this, out DateTime result)
    {
        result = default;
        foreach(var culture in Configuration.Constants.SUPPORTED_CULTURES)
        {
            // A failed attempt resets result, so on total failure it stays default(DateTime).
            if(DateTime.TryParseExact(@this, GetFormats((culture.DateTimeFormat)), culture, DateTimeStyles.None, out result))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reflects over DateTimeFormatInfo and collects the value of every property whose name
    /// contains "Pattern", such as ShortDatePattern and LongTimePattern, as the exact formats to
    /// try.
    /// </summary>
    private static string[] GetFormats(this DateTimeFormatInfo formatInfo)
        => formatInfo
        .GetType()
        .GetProperties()
        .ToList()
        .Where(x => x.Name.Contains("Pattern"))
        .Select(x => x.GetValue(formatInfo)?.ToString())
        .ToArray();

    public static bool TryGetDoubleCultureInfo(this string input, out CultureInfo result)
    {
        foreach (var culture in Configuration.Constants.SUPPORTED_CULTURES)
        {
            // проверяем что строку можно преобразовать в число с соответствующей локализацией
            if (double.TryParse(input, NumberStyles.Any, culture, out _))
            {
                result = culture;
                return true;
            }
        }

        result = null;
        return false;
    }

    /// <exception cref="FormatException"></exception>
    public static CultureInfo GetDoubleCultureInfo(this string input)
    {
        if (!input.TryGetDoubleCultureInfo(out var result))
            throw new FormatException(GetFormatExceptionMessage(nameof(Double), input));

        return result;
    }

    public static bool TryGetDecimalCultureInfo(this string input, out CultureInfo result)
    {
        foreach (var culture in Configuration.Constants.SUPPORTED_CULTURES)
        {
            // проверяем что строку можно преобразовать в число с соответствующей локализацией
            if (decimal.TryParse(input, NumberStyles.Any, culture, out _))
            {
                result = culture;
                return true;
            }
        }

        result = null;
        return false;
    }

    /// <exception cref="FormatException"></exception>
    public static CultureInfo GetDecimalCultureInfo(this string input)
    {
        if (!input.TryGetDecimalCultureInfo(out var result))
            throw new FormatException(GetFormatExceptionMessage(nameof(Decimal), input));

        return result;
    }

    /// <summary>
    /// Unspecified values get no offset, while Utc and Local values carry their offset, so a UTC
    /// value ends in "+00:00".
    /// </summary>
    public static string ToISODateTime(this DateTime dateTime)
        => dateTime.Kind == DateTimeKind.Unspecified
            ? dateTime.ToString("yyyy-MM-ddTHH:mm:ss")
            : dateTime.ToString("yyyy-MM-ddTHH:mm:sszzz");

    public static string ToISODate(this DateTime dateTime)
        => dateTime.ToString("yyyy-MM-dd");

    public static string ToISOTime(this DateTime dateTime)
        => dateTime.ToString("HH:mm:ss");
}
