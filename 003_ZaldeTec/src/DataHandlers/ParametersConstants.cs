namespace ZaldeTec.DataHandlers;

/// <summary>
/// Names of stored data source parameters.
/// </summary>
public static class DataSourceParametersConstants
{
    public const string FILE_NAME = "file_name";

    /// <summary>
    /// The warehouse schema that holds the source's tables.
    /// </summary>
    public const string DWH_SCHEME_NAME = "DWHSchemeName";

    /// <summary>
    /// The warehouse schema that holds a file source's temporary tables.
    /// </summary>
    public const string FILE_TEMP_TABLE_DWH_SCHEME_NAME = "FileTempTableDWHSchemeName";
}

/// <summary>
/// Names of stored data set parameters.
/// </summary>
public static class DataSetParametersConstants
{
    public const string FILE_NAME = "file_name";
}
