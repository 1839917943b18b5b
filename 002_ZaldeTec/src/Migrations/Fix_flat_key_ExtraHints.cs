/*
 * An Entity Framework Core migration whose Up step reads a SQL script from disk and runs it
 * against the database; Down does nothing, so rolling back leaves the script's changes in place.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251212113158_Fix_flat_key_ExtraHints")]
    public partial class Fix_flat_key_ExtraHints : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved against the application's base directory at run time, so the
            // script must be present in the build output or ReadAllText throws and the migration
            // fails.
            string sql = System.IO.File.ReadAllText(System.IO.Path.Combine(
                AppContext.BaseDirectory,
                "Migrations/Sql/GraphConfigs/dashboard_item_extra_hints_graph_config_keys_fix.sql"));

            // Passing false lets the script run inside the migration's transaction when one is
            // used.
            migrationBuilder.Sql(sql, suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // no down script for one or two filled graph config
        }
    }
}
