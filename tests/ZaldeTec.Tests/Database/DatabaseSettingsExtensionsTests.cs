/*
 * Checks how the settings extensions choose the data warehouse type and its connection string, and
 * how they treat a main connection string marked as encrypted.
 */
using Xunit;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Tests.Database;

public class DatabaseSettingsExtensionsTests
{
    /// <summary>
    /// The main PostgreSQL string here is always Host=main; only the two warehouse strings and the
    /// encrypted flag vary between tests.
    /// </summary>
    private static DatabaseSettings Settings(string? postgres, string? clickhouse, bool encrypted = false) => new()
    {
        ConnectionStrings = new ConnectionStringsSection { PostgreSqlConnection = "Host=main" },
        ConnectionStringsEncrypted = encrypted,
        DataWarehouse = new DataWarehouseSettings { PostgreSqlConnection = postgres, ClickhouseConnection = clickhouse },
    };

    [Fact]
    public void Takes_ClickHouse_as_the_warehouse_when_both_strings_are_set()
    {
        var settings = Settings(postgres: "Host=pg", clickhouse: "Host=ch");

        Assert.Equal(DataSourceType.Clickhouse, settings.GetDataWarehouseSourceType());
        Assert.Equal("Host=ch", settings.GetDataWarehouseConnectionString());
        // An empty ClickHouse string counts as unset, so the PostgreSQL warehouse string is taken.
        Assert.Equal("Host=pg", Settings(postgres: "Host=pg", clickhouse: "").GetDataWarehouseConnectionString());
    }

    [Fact]
    public void Refuses_to_start_without_a_warehouse_string()
    {
        // With neither string set, the type lookup throws, and Assert.Throws only passes if the
        // exception's type is exactly Exception.
        Assert.Throws<Exception>(() => Settings(postgres: null, clickhouse: null).GetDataWarehouseSourceType());
    }

    [Fact]
    public void Keeps_an_encrypted_string_that_no_key_decrypts()
    {
        // With the encrypted flag set, a string that does not decrypt comes back unchanged rather
        // than failing the lookup.
        var settings = Settings(postgres: "Host=pg", clickhouse: null, encrypted: true);

        Assert.Equal("Host=main", settings.GetPostgreSqlConnectionString());
    }
}
