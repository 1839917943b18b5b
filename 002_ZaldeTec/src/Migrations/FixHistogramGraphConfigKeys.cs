/*
 * EF Core migration that swaps the delete rule on the foreign key from
 * DashboardItemVariableControlViewSettings.ExpressionId to Expressions.Id, then runs a SQL script
 * file through a project extension. Up drops the key and re-adds it with no explicit delete
 * action. Down restores the SET NULL rule.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Database.DbContext;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260217095644_FixHistogramGraphConfigKeys")]
    public partial class FixHistogramGraphConfigKeys : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A key's delete rule cannot be changed in place, so the key is dropped before being
            // re-added under the same name.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemVariableControlViewSettings_Expressions_Expres~",
                table: "DashboardItemVariableControlViewSettings");

            // With onDelete omitted, AddForeignKey uses NoAction, so deleting an Expression that a
            // row still references fails instead of nulling ExpressionId.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemVariableControlViewSettings_Expressions_Expres~",
                table: "DashboardItemVariableControlViewSettings",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id");

            migrationBuilder.ExecuteSqlFile(
                "Migrations/Sql/DataConfigs/fix_conditional_format_flat_graph_config_keys.sql", true);
        }

        /// <summary>
        /// Rollback only restores the key; no script runs here.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemVariableControlViewSettings_Expressions_Expres~",
                table: "DashboardItemVariableControlViewSettings");

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemVariableControlViewSettings_Expressions_Expres~",
                table: "DashboardItemVariableControlViewSettings",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }
    }
}
