/*
 * Concrete source kinds with explicit codes 1 to 24, so zero matches no member. Description
 * strings give a display label where it differs from the member name; members without one, such as
 * PostgreSQL or Excel, carry none.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums
{
    public enum DataSourceType
    {
        PostgreSQL = 1,

        [Description("ClickHouse")]
        Clickhouse = 2,

        [Description("Microsoft SQL Server")]
        MSSQL = 3,

        Excel = 4,
        CSV = 5,

        [Description("Qlik Files")]
        QVD = 6,

        ODBC = 7,
        XML = 8,
        JSON = 9,
        RestAPI = 10,
        Oracle = 11,
        Folder = 12,

        [Description("Apache Hive")]
        ApacheHive = 13,

        [Description("Oracle (legacy)")]
        OracleLegacy = 14,

        /// <summary>
        /// Values 15 to 24 are ODBC entries. Some pair with a native member, such as OdbcOracle =
        /// 20 beside Oracle = 11, while MySql, Trino, Firebird and SAP HANA appear only through
        /// ODBC.
        /// </summary>
        [Description("MySql (ODBC)")]
        OdbcMySql = 15,

        [Description("PostgreSQL (ODBC)")]
        OdbcPostgres = 16,

        [Description("Microsoft SQL Server (ODBC)")]
        OdbcMsSqlServer = 17,

        [Description("ClickHouse (ODBC)")]
        OdbcClickHouse = 18,

        [Description("Apache Hive (ODBC)")]
        OdbcHive = 19,

        [Description("Oracle (ODBC)")]
        OdbcOracle = 20,

        [Description("Oracle (ODBC, legacy)")]
        OdbcOracleLegacy = 21,

        [Description("Trino (ODBC)")]
        OdbcTrino = 22,

        [Description("Firebird (ODBC)")]
        OdbcFirebird = 23,

        [Description("SAP HANA (ODBC)")]
        OdbcSapHana = 24

    }
}
