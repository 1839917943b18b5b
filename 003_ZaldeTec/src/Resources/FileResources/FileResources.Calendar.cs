namespace ZaldeTec.Resources.FileResources;

/// <remarks>
/// Calendar generation (CalendarDataSetsService): one row per day from &lt;startDate&gt; to
/// &lt;endDate&gt; inclusive. The placeholders are replaced with ISO dates (yyyy-MM-dd) without
/// quotes. Columns: Date, Year, Quarter, Month, Week (ISO week), Day (of month), DayOfWeek
/// (1 = Monday ... 7 = Sunday).
/// </remarks>
public static partial class FileResources
{
    public static string postgresGenerateCalendarQuery => """
        SELECT CAST(d AS date) AS "Date",
            CAST(EXTRACT(YEAR FROM d) AS integer) AS "Year",
            CAST(EXTRACT(QUARTER FROM d) AS integer) AS "Quarter",
            CAST(EXTRACT(MONTH FROM d) AS integer) AS "Month",
            CAST(EXTRACT(WEEK FROM d) AS integer) AS "Week",
            CAST(EXTRACT(DAY FROM d) AS integer) AS "Day",
            CAST(EXTRACT(ISODOW FROM d) AS integer) AS "DayOfWeek"
        FROM generate_series(CAST('<startDate>' AS date), CAST('<endDate>' AS date), interval '1 day') AS g(d)
        """;

    public static string clickhouseGenerateCalendarQuery => """
        SELECT d AS Date,
            toYear(d) AS Year,
            toQuarter(d) AS Quarter,
            toMonth(d) AS Month,
            toISOWeek(d) AS Week,
            toDayOfMonth(d) AS Day,
            toDayOfWeek(d) AS DayOfWeek
        FROM (
            SELECT arrayJoin(arrayMap(i -> toDate('<startDate>') + i,
                range(toUInt32(dateDiff('day', toDate('<startDate>'), toDate('<endDate>')) + 1)))) AS d
        )
        """;

    /// <summary>
    /// The days are numbered from a cross join of a system view, so the text can be used as a
    /// derived table (no CTE, no OPTION clause); it gives up to about 4 million days.
    /// </summary>
    public static string msSqlServerGenerateCalendarQuery => """
        SELECT x.d AS [Date],
            YEAR(x.d) AS [Year],
            DATEPART(quarter, x.d) AS [Quarter],
            MONTH(x.d) AS [Month],
            DATEPART(iso_week, x.d) AS [Week],
            DAY(x.d) AS [Day],
            ((DATEPART(weekday, x.d) + @@DATEFIRST + 5) % 7) + 1 AS [DayOfWeek]
        FROM (
            SELECT DATEADD(day, n.i, CAST('<startDate>' AS date)) AS d
            FROM (
                SELECT TOP (DATEDIFF(day, CAST('<startDate>' AS date), CAST('<endDate>' AS date)) + 1)
                    ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) - 1 AS i
                FROM sys.all_objects a CROSS JOIN sys.all_objects b
            ) n
        ) x
        """;
}
