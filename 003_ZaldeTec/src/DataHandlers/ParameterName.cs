namespace ZaldeTec.DataHandlers;

/// <summary>
/// Names of the connection parameters stored for a data source or data set.
/// </summary>
public static class ParameterName
{
    public const string ConnectionString = "ConnectionString";
    public const string Database = "Database";
    public const string UserId = "UserId";
    public const string Password = "Password";
    public const string QueryString = "QueryString";
}
