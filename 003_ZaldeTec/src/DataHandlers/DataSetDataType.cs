namespace ZaldeTec.DataHandlers;

/// <summary>
/// PostgreSQL type names the warehouse casts data-set columns to (see
/// PostgreSQLDataHandler.GetSqlDataType); also used in to_date/to_timestamp.
/// </summary>
public static class DataSetDataType
{
    public const string DataTypeStringName = "text";
    public const string DataTypeIntegerName = "integer";
    public const string DataTypeDateTimeName = "timestamp";
    public const string DataTypeDateName = "date";
    public const string DataTypeTimeName = "time";
    public const string DataTypeBooleanName = "boolean";
}
