/*
 * Data-fix migration that reads a SQL script from the build output and runs it against the
 * database.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260707113500_RestoreMissingReferenceLineConditionalDisplays")]
    public partial class RestoreMissingReferenceLineConditionalDisplays : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is relative to the app's base directory, so the script must be copied to
            // output or reading it throws.
            var sqlPath = Path.Combine(
                AppContext.BaseDirectory,
                "Migrations/Sql/DataFix/restore_missing_reference_line_conditional_displays.sql");

            // suppressTransaction false keeps the script inside the migration's transaction.
            migrationBuilder.Sql(File.ReadAllText(sqlPath), suppressTransaction: false);
        }

        /// <summary>
        /// Reverting runs nothing, so rows written by Up remain.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
