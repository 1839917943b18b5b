/*
 * Applies a data fix by running a bundled SQL script when this migration is applied, and does
 * nothing when it is rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260731125036_RestoreMissingDashboardItemSourceColors")]
    public class RestoreMissingDashboardItemSourceColors : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All the work of this migration is in the named SQL script.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/restore_missing_dashboard_item_source_colors.sql", false);
        }

        /// <summary>
        /// Left empty, so reverting this migration keeps any data the script changed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
