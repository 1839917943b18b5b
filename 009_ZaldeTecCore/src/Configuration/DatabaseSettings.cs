using System.Text.Json.Serialization;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Settings of the main database and of the data warehouse (section "Db").
/// </summary>
public sealed class DatabaseSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "Db";

    /// <summary>
    /// Connection strings of the main database.
    /// </summary>
    public ConnectionStringsSection ConnectionStrings { get; init; } = new();

    /// <summary>
    /// When true, every connection string is RSA-encrypted and is decrypted on read.
    /// </summary>
    public bool ConnectionStringsEncrypted { get; init; }

    /// <summary>
    /// Path of the odbc.ini file used by ODBC data sources.
    /// </summary>
    public string? OdbcIniFilePath { get; init; }

    /// <summary>
    /// Settings of the data warehouse.
    /// </summary>
    public DataWarehouseSettings DataWarehouse { get; init; } = new();
}

/// <summary>
/// Connection strings of the main database (section "Db:ConnectionStrings").
/// </summary>
public sealed class ConnectionStringsSection
{
    /// <summary>
    /// Main PostgreSQL database: metadata, identity, Hangfire storage.
    /// </summary>
    public string? PostgreSqlConnection { get; init; }

    /// <summary>
    /// PostgreSQL database of the data-protection keys (may be the main one).
    /// </summary>
    public string? PostgreSqlDataProtectionKeysConnection { get; init; }
}

/// <summary>
/// Settings of the data warehouse (section "Db:DataWarehouse"). ClickHouse is used when
/// ClickhouseConnection is set, else PostgreSQL.
/// </summary>
public sealed class DataWarehouseSettings
{
    public string? ClickhouseConnection { get; init; }

    public string? PostgreSqlConnection { get; init; }

    /// <summary>
    /// When true, the warehouse database is created if it does not exist.
    /// </summary>
    public bool AutoCreateDwhStorage { get; init; }

    /// <summary>
    /// When true, the system warehouse data source connects with Kerberos.
    /// </summary>
    public bool UseKerberos { get; init; }

    /// <summary>
    /// Service principal name of the warehouse for Kerberos.
    /// </summary>
    public string? SPN { get; init; }

    /// <summary>
    /// Command timeout of warehouse queries, in seconds.
    /// </summary>
    public int TimeOutSeconds { get; init; }

    /// <summary>
    /// Builds DISTINCT queries the old way.
    /// </summary>
    public bool LegacyDistinctMode { get; init; }

    /// <summary>
    /// Schema of the tables loaded from files.
    /// </summary>
    public string? FilesSchemaName { get; init; }

    /// <summary>
    /// Schema of the shadow tables; derived from Sources.All.SchemaName at start.
    /// </summary>
    public string? ShadowTablesSchemaName { get; set; }

    /// <summary>
    /// Schema of the section-access tables; derived from Sources.All.SchemaName at start.
    /// </summary>
    public string? SectionAccessTablesSchemaName { get; set; }

    /// <summary>
    /// The warehouse data sources.
    /// </summary>
    public DataWarehouseSource Sources { get; init; } = new();
}

/// <summary>
/// The system data sources of the warehouse: All (the data set schemas) and, when configured,
/// Views.
/// </summary>
public sealed class DataWarehouseSource
{
    public DataWarehouseSourceSettings All { get; init; } = new();

    /// <summary>
    /// Null when no view data source is configured.
    /// </summary>
    public DataWarehouseSourceSettings? Views { get; init; }
}

/// <summary>
/// One system data source of the warehouse.
/// </summary>
public sealed class DataWarehouseSourceSettings
{
    public string? SchemaName { get; init; }

    /// <summary>
    /// Name of the data source.
    /// </summary>
    public string? Alias { get; init; }

    /// <summary>
    /// Schemas left out of the view data source.
    /// </summary>
    public List<string>? Exclude { get; init; }

    /// <summary>
    /// How the view data source connects.
    /// </summary>
    public DataWarehouseViewConnectionMode ConnectionMode { get; init; } = DataWarehouseViewConnectionMode.Direct;
}
