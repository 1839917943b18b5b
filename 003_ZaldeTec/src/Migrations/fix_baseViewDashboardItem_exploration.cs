/*
 * Applies a migration whose Up step runs a SQL script read from disk, while Down is empty, so
 * reverting leaves the script's changes in place.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251217125304_fix_baseViewDashboardItem_exploration")]
    public partial class fix_baseViewDashboardItem_exploration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved against AppContext.BaseDirectory, so the script must sit in the
            // build output; File.ReadAllText throws if it is missing, failing the migration.
            var sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/fix_baseViewDashboardItem_exploration.sql"));
            // The whole file runs as one SQL operation.
            migrationBuilder.Sql(sql);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
