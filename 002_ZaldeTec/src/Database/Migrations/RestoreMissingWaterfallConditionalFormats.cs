/*
 * Migration whose upgrade passes a relative SQL data-fix script path to the ExecuteSqlFile
 * extension, while its downgrade does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260709114427_RestoreMissingWaterfallConditionalFormats")]
    public partial class RestoreMissingWaterfallConditionalFormats : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/restore_missing_waterfall_conditional_formats.sql");
        }

        /// <summary>
        /// Left empty, so rolling this migration back runs no SQL and keeps whatever changes the
        /// script made.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
