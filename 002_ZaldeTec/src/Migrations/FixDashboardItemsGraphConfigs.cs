/*
 * An EF Core migration whose upgrade runs a SQL script read from disk; its downgrade is empty, so
 * nothing is undone.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations;

/// <inheritdoc />
[DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20251124082249_FixDashboardItemsGraphConfigs")]
public partial class FixDashboardItemsGraphConfigs : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The path is resolved from the application's base directory, so the script must be
        // deployed alongside the binaries.
        var path = Path.Combine(
            AppContext.BaseDirectory,
            "Migrations/Sql/GraphConfigs/dashboard_item_graph_config_keys_fix.sql"
        );

        // A missing file makes ReadAllText throw, which fails the migration.
        migrationBuilder.Sql(File.ReadAllText(path));
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
