/*
 * Registers an Entity Framework Core migration for the ZaldeTec database context: upgrading runs
 * one data-fix SQL script, and downgrading does nothing, so a rollback leaves the script's changes
 * in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260520162015_FixConditionalDisplayInlineFormulaPriority")]
    /// <inheritdoc />
    public partial class FixConditionalDisplayInlineFormulaPriority : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The data changes themselves live in this script file, so any edit to the fix belongs
            // there rather than in this class.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/fix_conditional_display_inline_formula.sql", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
