using ZaldeTec.Core.Enums;

namespace ZaldeTec.DataHandlers.Implementation;

public sealed partial class ClickhouseDataHandler
{
    /// <summary>
    /// One row per database of that name in system.databases; no row means it does not exist.
    /// Backslashes and quotes are escaped for the ClickHouse string literal.
    /// </summary>
    protected override string GetSelectDatabaseQuery(string databaseName) =>
        $"SELECT name FROM system.databases WHERE name = '{databaseName?.Replace("\\", "\\\\").Replace("'", "\\'")}'";

    /// <summary>
    /// Maps a value whose .NET type the bulk copy cannot write into the column type GetSqlDataType
    /// gives the field: a time of day goes into a DateTime column (on 1970-01-01), a DateOnly into
    /// Date32 as a DateTime. Returns false, leaving the value as it is, for every other value.
    /// </summary>
    private static bool GetSystemType(object? value, DataSetFieldDataType dataType, out object? mappedValue)
    {
        switch (value)
        {
            case TimeOnly time:
                mappedValue = DateTime.UnixEpoch.Add(time.ToTimeSpan());
                return true;
            case TimeSpan span when dataType == DataSetFieldDataType.Time:
                mappedValue = DateTime.UnixEpoch.Add(span);
                return true;
            case DateOnly date:
                mappedValue = date.ToDateTime(TimeOnly.MinValue);
                return true;
            default:
                mappedValue = null;
                return false;
        }
    }

    /// <summary>
    /// Combines two optional bounds: both known gives combine(first, second) (Math.Min, Math.Max),
    /// one known gives that one, none gives null.
    /// </summary>
    private static long? combineNullable(long? first, long? second, Func<long, long, long> combine) =>
        first.HasValue && second.HasValue ? combine(first.Value, second.Value) : first ?? second;

    /// <summary>
    /// The LowCardinality form of a column type, keeping Nullable inside it: String gives
    /// LowCardinality(String), Nullable(String) gives LowCardinality(Nullable(String)).
    /// </summary>
    private static string makeLowCardinality(string? nativeColumnType) => $"LowCardinality({nativeColumnType})";
}
