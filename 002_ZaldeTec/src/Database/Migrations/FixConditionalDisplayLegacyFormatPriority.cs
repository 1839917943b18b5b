/*
 * Schema migration that, when applied, runs one SQL data-fix script loaded from a file through the
 * ExecuteSqlFile extension; reverting it runs nothing, so data changed by the script stays as is.
 */
namespace ZaldeTec.Database.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20260706065940_FixConditionalDisplayLegacyFormatPriority")]
public partial class FixConditionalDisplayLegacyFormatPriority : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/fix_conditional_display_legacy_format_priority.sql", false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
