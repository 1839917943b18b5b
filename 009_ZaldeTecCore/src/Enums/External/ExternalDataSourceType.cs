/*
 * External counterpart of DataSourceType with the same members up to OdbcSapHana. It has no
 * WebJson, FirebirdLocal or SuperSet.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.External;

public enum ExternalDataSourceType
{
	/// <summary>
	/// PostgreSQL is pinned to 1 and the rest are numbered implicitly, so the two enums agree only
	/// while both keep the same member order.
	/// </summary>
	PostgreSQL = 1,

	[Description("ClickHouse")]
	Clickhouse,

	[Description("Microsoft SQL Server")]
	MSSQL,

	Excel,

	CSV,

	[Description("Qlik Files")]
	QVD,
	ODBC,
	XML,
	JSON,
	RestAPI,
	Oracle,
	Folder,

	[Description("Apache Hive")]
	ApacheHive,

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
	OdbcSapHana
}
