/*
 * Data-fix migration for ZaldeTecDatabaseContext: applying it runs one SQL script, ordered among
 * the other migrations by the timestamped identifier in its Migration attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260804141450_RestoreDashboardItemFilterFont")]
    public class RestoreDashboardItemFilterFont : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Down does nothing, so reverting past this migration leaves the script's data changes
            // in place.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/restore_dashboard_item_filter_font.sql");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
