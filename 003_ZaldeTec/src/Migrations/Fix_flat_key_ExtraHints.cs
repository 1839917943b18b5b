/*
 * Upgrades the database by running one SQL script read from a file, and does nothing on downgrade.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Migrations {
    #pragma warning disable IDE1006 // Naming Styles

    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251212113158_Fix_flat_key_ExtraHints")]
    public class Fix_flat_key_ExtraHints : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // The path is relative to AppContext.BaseDirectory, so the script must be present in
            // the build output; if the file is missing, ReadAllText throws and the migration
            // fails.
            string sql = File.ReadAllText(Path.Combine(
                AppContext.BaseDirectory,
                "Migrations/Sql/GraphConfigs/dashboard_item_extra_hints_graph_config_keys_fix.sql"
            ));
            // With suppressTransaction false, the script runs inside the migration's transaction.
            migrationBuilder.Sql(sql, suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder) {
        }
    }

    #pragma warning restore IDE1006 // Naming Styles
}
