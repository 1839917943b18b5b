/*
 * Applies an Entity Framework Core data migration whose upgrade step reads a SQL script and runs
 * it against the database, while its rollback step does nothing.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(global::ZaldeTec.DatabaseContext.ZaldeTecDatabaseContext))]
    [Migration("20251124082249_FixDashboardItemsGraphConfigs")]
    public partial class FixDashboardItemsGraphConfigs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script path is resolved from the application's base directory, not the working
            // directory, so the file must be deployed beside the binaries.
            string migrationsPath = Path.Combine(
                AppContext.BaseDirectory,
                "Migrations/Sql/GraphConfigs/dashboard_item_graph_config_keys_fix.sql"
            );
            // A missing script makes this read throw, which fails the migration.
            string sql = System.IO.File.ReadAllText(migrationsPath);

            // The whole file runs as one SQL operation.
            migrationBuilder.Sql(sql);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Pas de rollback pour cette migration de données
        }
    }
}
