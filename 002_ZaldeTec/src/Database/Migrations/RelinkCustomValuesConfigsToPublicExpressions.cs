/*
 * Runs a data-fix SQL script as an EF Core migration by handing its relative path to the
 * ExecuteSqlFile extension; reverting it changes nothing.
 */
using ZaldeTec.Database.Extensions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// EF Core sorts migrations by this ID and records it once applied, so the script runs once per
    /// database.
    /// </summary>
    [DbContext(typeof(DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260710120000_RelinkCustomValuesConfigsToPublicExpressions")]
    public class RelinkCustomValuesConfigsToPublicExpressions : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.ExecuteSqlFile(
                "Migrations/Sql/DataFix/relink_custom_values_configs_to_public_expressions.sql"
            );
        }

        /// <summary>
        /// Reverting past this migration leaves the relinked rows as they are.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Data fix; no rollback required.
        }
    }
}
