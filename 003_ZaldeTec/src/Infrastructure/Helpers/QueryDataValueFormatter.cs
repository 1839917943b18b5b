/*
 * Turns raw query result values into strings: date and time values are rendered according to the
 * field's data type, and byte arrays become hex. FormatDateTimeValue picks a formatter by type.
 * Each formatter first accepts a DateTimeOffset or DateTime directly and otherwise re-parses the
 * value's string form. If parsing fails, the original text is returned unchanged.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;

namespace ZaldeTec.Infrastructure.Helpers;

public static class QueryDataValueFormatter
{
    /// <summary>
    /// Types other than DateTime, Date and Time pass through as their plain ToString text, or null
    /// when the value is null.
    /// </summary>
    public static string FormatDateTimeValue(object rawValue, DataSetFieldDataType dataType) =>
        dataType switch
        {
            DataSetFieldDataType.DateTime => FormatDateTime(rawValue),
            DataSetFieldDataType.Date => FormatDate(rawValue),
            DataSetFieldDataType.Time => FormatTime(rawValue),
            _ => rawValue?.ToString()
        };

    private static string FormatDateTime(object rawValue)
    {
        if (rawValue is DateTimeOffset dto)
        {
            return FormatUtcDateTimeOffset(dto);
        }

        // String inputs carrying an offset are parsed as DateTimeOffset first, so the stated
        // offset is honoured during UTC conversion instead of being lost in a DateTime parse.
        string strValue = rawValue.ToString();
        if (HasDateTimeOffset(strValue)
            && DateTimeOffset.TryParse(strValue, out var offset))
        {
            return FormatUtcDateTimeOffset(offset);
        }

        if (rawValue is not DateTime dateTime
            && !DateTime.TryParse(strValue, out dateTime))
        {
            return strValue;
        }

        return FormatUtcDateTime(dateTime);
    }

    private static string FormatDate(object rawValue)
    {
        if (rawValue is DateTimeOffset dto)
        {
            // Uses the offset value's own clock time, not its UTC equivalent, so the date is the
            // one written in the source value.
            return dto.DateTime.ToISODate();
        }

        string strValue = rawValue.ToString();
        if (rawValue is not DateTime dateTime && !DateTime.TryParse(strValue, out dateTime))
        {
            return strValue;
        }

        return dateTime.ToISODate();
    }

    private static string FormatTime(object rawValue)
    {
        if (rawValue is DateTimeOffset dto)
        {
            return dto.DateTime.ToISOTime();
        }

        string strValue = rawValue.ToString();
        if (rawValue is not DateTime dateTime && !DateTime.TryParse(strValue, out dateTime))
        {
            return strValue;
        }

        return dateTime.ToISOTime();
    }

    private static string FormatUtcDateTimeOffset(DateTimeOffset dateTimeOffset)
    {
        return dateTimeOffset.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:sszzz");
    }

    private static string FormatUtcDateTime(DateTime dateTime)
    {
        // Unspecified kind is assumed to already be UTC and is only relabelled. Local values are
        // actually shifted.
        var utcDateTime = dateTime.Kind == DateTimeKind.Unspecified ?
            DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
            : dateTime.ToUniversalTime();

        return utcDateTime.ToString("yyyy-MM-ddTHH:mm:sszzz");
    }

    private static bool HasDateTimeOffset(string dateValue)
    {
        string tz = dateValue.Trim();
        // Looks only at the text after the last 'T' or space. For "T10:30:00-05:00" the time part
        // is "10:30:00-05:00", and its '-' counts as an offset sign.
        int tzIndex = Math.Max(tz.LastIndexOf('T'), tz.LastIndexOf(' '));
        string timePart = tzIndex >= 0 ? tz[(tzIndex + 1)..] : tz;

        // Requiring the '-' index to be above 0 means a minus at the very start does not count as
        // an offset.
        return tz.EndsWith('Z') || timePart.Contains('+') || timePart.LastIndexOf('-') > 0;
    }

    /// <summary>
    /// Produces uppercase hex with a prefix, e.g. bytes 0x0A, 0xFF give "0x0AFF".
    /// </summary>
    public static string FormatBinaryValue(byte[] rawValue)
        => "0x" + Convert.ToHexString(rawValue);
}
