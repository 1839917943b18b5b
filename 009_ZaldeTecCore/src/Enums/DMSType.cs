namespace ZaldeTec.Core.Enums;

/// <summary>
/// Тип СУБД источника данных
/// </summary>
public enum DMSType : byte
{
    /// <summary>
    /// СУБД PostgreSQL
    /// </summary>
    PGSQL = 1,

    /// <summary>
    /// СУБД Microsoft SQL Server
    /// </summary>
    MSSQL = 2,

    /// <summary>
    /// Open Database Connectivity
    /// </summary>
    ODBC = 3,

    /// <summary>
    /// СУБД ClickHouse.
    /// </summary>
    ClickHouse = 4,

    /// <summary>
    /// СУБД Oracle.
    /// </summary>
    Oracle = 5
}
