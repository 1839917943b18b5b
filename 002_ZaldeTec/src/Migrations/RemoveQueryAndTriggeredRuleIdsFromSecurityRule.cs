/*
 * Drops the Query and TriggeredRuleIds columns from SecurityRules when applied and re-adds both as
 * nullable columns on rollback, so existing rows get null there and the dropped values are not
 * restored.
 */
#pragma warning disable CS8618
#pragma warning disable CS8625
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260312090141_RemoveQueryAndTriggeredRuleIdsFromSecurityRule")]
    public partial class RemoveQueryAndTriggeredRuleIdsFromSecurityRule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The two drops do not depend on each other, so their order does not matter.
            migrationBuilder.DropColumn(
                name: "Query",
                table: "SecurityRules");

            migrationBuilder.DropColumn(
                name: "TriggeredRuleIds",
                table: "SecurityRules");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Nullable is required because existing rows have no value for the re-added column.
            migrationBuilder.AddColumn<string>(
                name: "Query",
                table: "SecurityRules",
                type: "text",
                nullable: true);

            // The explicit jsonb store type, a PostgreSQL type, holds the integer set as JSON.
            migrationBuilder.AddColumn<System.Collections.Generic.HashSet<int>>(
                name: "TriggeredRuleIds",
                table: "SecurityRules",
                type: "jsonb",
                nullable: true);
        }
    }
}
