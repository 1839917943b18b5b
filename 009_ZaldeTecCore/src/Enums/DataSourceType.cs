/*
 * Lists the data source kinds, numbered from 1 in declaration order. Description attributes give
 * display names where they differ from the member name.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums;

public enum DataSourceType
{
    PostgreSQL = 1,

    [Description("ClickHouse")]
    Clickhouse,

    [Description("Microsoft SQL Server")]
    MSSQL,

    Excel,

    CSV,

    [Description("Qlik Files")]
    QVD,
    /// <summary>
    /// ODBC through Folder carry no attribute, so they have no separate display name.
    /// </summary>
    ODBC,
    XML,
    JSON,
    RestAPI,
    Oracle,
    Folder,

    [Description("Apache Hive")]
    ApacheHive,

    /// <summary>
    /// The ODBC variants repeat the native systems with an ODBC suffix in their display names, so a
    /// native source and an ODBC source of the same system stay distinct.
    /// </summary>
    [Description("Oracle (legacy)")]
    OracleLegacy,

    [Description("MySql (ODBC)")]
    OdbcMySql,

    [Description("PostgreSQL (ODBC)")]
    OdbcPostgres,

    [Description("Microsoft SQL Server (ODBC)")]
    OdbcMsSqlServer,

    [Description("ClickHouse (ODBC)")]
    OdbcClickHouse,

    [Description("Apache Hive (ODBC)")]
    OdbcHive,

    [Description("Oracle (ODBC)")]
    OdbcOracle,

    [Description("Oracle (ODBC, legacy)")]
    OdbcOracleLegacy,

    [Description("Trino (ODBC)")]
    OdbcTrino,

    [Description("Firebird (ODBC)")]
    OdbcFirebird,

    [Description("SAP HANA (ODBC)")]
    OdbcSapHana,

    /// <summary>
    /// Source types that QueryDataService reads through its own connection path and that need no
    /// login or password.
    /// </summary>
    WebJson,
    FirebirdLocal,
    SuperSet
}
