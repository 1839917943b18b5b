/*
 * Turns the current culture's short date pattern and long time pattern into format strings for
 * PostgreSQL or ClickHouse, and picks a numeric date format code for the culture. The public
 * pattern methods first resolve the culture (the request culture when an HTTP context exists,
 * otherwise the thread culture), then hand its DateTimeFormatInfo to GetDate and GetTime. Those
 * methods split the .NET pattern on the culture's separator and swap each piece for a token from
 * the table matching the data source type.
 */
using Microsoft.AspNetCore.Http;
using ZaldeTec.Core.Enums;
using ZaldeTec.Services.Interfaces;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Localization;

namespace ZaldeTec.Services
{
    public sealed class CultureService : ICultureService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Keyed by data source type; a type without an entry makes GetDate and GetTime throw
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<DataSourceType, Dictionary<string, string>> _dateTimePatternTokens = new()
        {
            { DataSourceType.PostgreSQL, _dateTimePatternTokensForPostgres },
            { DataSourceType.Clickhouse, _dateTimePatternTokensForClickhouse },
        };
        /// <summary>
        /// Looked up by the exact CultureInfo.Name, so a culture not listed here makes
        /// GetSqlFormatCode throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, int> _sqlDateFormatCodes = new()
        {
            // dd.MM.yyyy
            { "ru", 104 },
            { "ru-RU", 104 },
            
            // MM/dd/yyyy
            { "en", 101 },
            { "en-EN", 101 },
            
            // dd/MM/yyyy
            { "es", 103 },
            { "es-ES", 103 },
            
            // dd.MM.yyyy
            { "pt", 104 },
            { "pt-PT", 104 },
        };
        private static readonly Dictionary<string, string> _dateTimePatternTokensForPostgres = new()
        {
            // pattern letter: postgresql token
            // https://learn.microsoft.com/en-us/dotnet/standard/base-types/custom-date-and-time-format-strings
            // https://www.postgresql.org/docs/current/functions-formatting.html
            { "d", "DD" },
            { "dd", "DD" },
            { "M", "MM" },
            { "MM", "MM" },
            { "yyyy", "YYYY" },
            { "h", "HH24" },
            { "H", "HH24" },
            { "HH", "HH24" },
            { "mm", "MI" },
            { "ss", "SS" },
        };

        private static readonly Dictionary<string, string> _dateTimePatternTokensForClickhouse = new()
        {
            // pattern letter: clickhouse token
            // https://learn.microsoft.com/en-us/dotnet/standard/base-types/custom-date-and-time-format-strings
            // https://clickhouse.com/docs/en/sql-reference/functions/date-time-functions#formatDateTime
            { "d", "%d" },
            { "dd", "%d" },
            { "M", "%m" },
            { "MM", "%m" },
            { "yyyy", "%Y" },
            { "h", "%H" },
            { "H", "%H" },
            { "HH", "%H" },
            { "mm", "%i" },
            { "ss", "%S" },
        };

        public CultureService(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string GetDateTimePattern(DataSourceType type)
        {
            DateTimeFormatInfo dateTimeFormat = GetCulture().DateTimeFormat;
            string date = GetDate(dateTimeFormat, type);
            string time = GetTime(dateTimeFormat, type);

            // Date and time are always joined by a single space, whatever the culture.
            return date + " " + time;
        }

        public string GetDatePattern(DataSourceType type)
        {
            DateTimeFormatInfo dateTimeFormat = GetCulture().DateTimeFormat;

            return GetDate(dateTimeFormat, type);
        }

        public string GetTimePattern(DataSourceType type)
        {
            DateTimeFormatInfo dateTimeFormat = GetCulture().DateTimeFormat;

            return GetTime(dateTimeFormat, type);
        }
        
        private CultureInfo GetCulture()
        {
            return _httpContextAccessor?.HttpContext != null
                ? _httpContextAccessor.HttpContext.Features.Get<IRequestCultureFeature>().RequestCulture.Culture
                : Thread.CurrentThread.CurrentCulture;
        }

        private string GetDate(DateTimeFormatInfo dateTimeFormat, DataSourceType type)
        {
            // Every piece of the split pattern must be a key in this table, or the Select throws
            // KeyNotFoundException. For example, en-US "M/d/yyyy" split on "/" gives "M", "d" and
            // "yyyy", which becomes "MM/DD/YYYY" for PostgreSQL or "%m/%d/%Y" for ClickHouse.
            Dictionary<string, string> tokens = _dateTimePatternTokens[type];

            return string.Join(dateTimeFormat.DateSeparator,
                dateTimeFormat.ShortDatePattern
                    .Split(dateTimeFormat.DateSeparator)
                    .Select(x => tokens[x]));
        }

        private string GetTime(DateTimeFormatInfo dateTimeFormat, DataSourceType type)
        {
            Dictionary<string, string> tokens = _dateTimePatternTokens[type];
            // Only the part before the first space is kept, so an AM/PM designator drops out. For
            // example, en-US "h:mm:ss tt" becomes "h:mm:ss", which maps to "HH24:MI:SS" for
            // PostgreSQL.
            string pattern = dateTimeFormat.LongTimePattern.Split(' ')[0];

            return string.Join(dateTimeFormat.TimeSeparator,
                pattern
                    .Split(dateTimeFormat.TimeSeparator)
                    .Select(x => tokens[x]));
        }

        public (int, int) GetSqlFormatCode()
        {
            CultureInfo cultureInfo = GetCulture();

            // The first value depends on the culture; the second is always 108.
            return (_sqlDateFormatCodes[cultureInfo.Name], 108);
        }
    }
}
