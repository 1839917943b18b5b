/*
 * Entity Framework Core migration whose upgrade step hands a data-fix SQL script path to a project
 * extension on the migration builder, with no matching downgrade.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260731125712_RestoreCustomValuesConfigsExpressionReferences")]
    public partial class RestoreCustomValuesConfigsExpressionReferences : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script call is the only operation, so Up makes no schema changes.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/restore_custom_values_configs_expression_references.sql", false);
        }

        /// <summary>
        /// Down is empty, so rolling back this migration leaves the script's changes in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
