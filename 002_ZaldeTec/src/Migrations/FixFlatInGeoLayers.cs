/*
 * Upgrades the database by reading two SQL script files from the application's base directory and
 * running them in sequence; the downgrade step makes no changes.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Migrations;

/// <inheritdoc />
[DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20251212121622_FixFlatInGeoLayers")]
public partial class FixFlatInGeoLayers : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The paths are relative to the running assembly, so both scripts must be deployed beside
        // it; File.ReadAllText throws if either is absent. The Sql operations run in the order
        // they are added, so the mapping script runs first.
        var mappingPath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/create_flat_key_mapping.sql");
        migrationBuilder.Sql(File.ReadAllText(mappingPath));
        var sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/fix_flat_in_geo_layers.sql"));
        migrationBuilder.Sql(sql);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
