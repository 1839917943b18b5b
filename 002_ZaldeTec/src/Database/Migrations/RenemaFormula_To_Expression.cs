/*
 * Renames the FormulaId foreign-key column to ExpressionId in DashboardItemMeasures and
 * ExpressionFieldReferences, along with its index and constraint names, and Down renames
 * everything back. Both directions follow the same order: drop the two constraints, rename columns
 * and indexes, set the two text[] columns of DashboardItemPivotViewSettings, then add the
 * constraints again under names that match the current column. The column values are never
 * dropped, so every row still points at the same Expressions row after either direction runs.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20241205104146_RenemaFormula_To_Expression")]
    public partial class RenemaFormula_To_Expression : Migration
    {
        /// <summary>
        /// EF Core calls Up when this migration is applied and Down when it is reverted, so each
        /// step here has its mirror in Down.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint name contains the old column name, so it is dropped here and
            // recreated at the end under the new name.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_FormulaId",
                table: "DashboardItemMeasures");

            migrationBuilder.DropForeignKey(
                name: "FK_ExpressionFieldReferences_Expressions_FormulaId",
                table: "ExpressionFieldReferences");

            // A rename keeps the stored ids in place, so existing references survive; dropping the
            // column and adding a new one would lose them.
            migrationBuilder.RenameColumn(
                name: "FormulaId",
                table: "ExpressionFieldReferences",
                newName: "ExpressionId");

            // Index names follow the IX_Table_Column pattern, so the index is renamed to match the
            // new column name as well.
            migrationBuilder.RenameIndex(
                name: "IX_ExpressionFieldReferences_FormulaId",
                table: "ExpressionFieldReferences",
                newName: "IX_ExpressionFieldReferences_ExpressionId");

            migrationBuilder.RenameColumn(
                name: "FormulaId",
                table: "DashboardItemMeasures",
                newName: "ExpressionId");

            migrationBuilder.RenameIndex(
                name: "IX_DashboardItemMeasures_FormulaId",
                table: "DashboardItemMeasures",
                newName: "IX_DashboardItemMeasures_ExpressionId");

            // OpenRows stays a nullable PostgreSQL text[] whose default is an empty list, so rows
            // inserted without this column get an empty array rather than null.
            migrationBuilder.AlterColumn<List<string>>(
                name: "OpenRows",
                table: "DashboardItemPivotViewSettings",
                type: "text[]",
                nullable: true,
                defaultValue: new List<string>(),
                oldClrType: typeof(List<string>),
                oldType: "text[]",
                oldNullable: true,
                oldDefaultValue: new List<string>());

            // OpenColumns gets the same definition as OpenRows.
            migrationBuilder.AlterColumn<List<string>>(
                name: "OpenColumns",
                table: "DashboardItemPivotViewSettings",
                type: "text[]",
                nullable: true,
                defaultValue: new List<string>(),
                oldClrType: typeof(List<string>),
                oldType: "text[]",
                oldNullable: true,
                oldDefaultValue: new List<string>());

            // Cascade means deleting an Expressions row also deletes the DashboardItemMeasures
            // rows whose ExpressionId holds its Id.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting an Expressions row likewise removes its ExpressionFieldReferences rows.
            migrationBuilder.AddForeignKey(
                name: "FK_ExpressionFieldReferences_Expressions_ExpressionId",
                table: "ExpressionFieldReferences",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Reverses Up in the same order: constraints first, then columns and indexes, then
        /// constraints again, so no constraint is left carrying a name that no longer matches its
        /// column.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures");

            migrationBuilder.DropForeignKey(
                name: "FK_ExpressionFieldReferences_Expressions_ExpressionId",
                table: "ExpressionFieldReferences");

            // Restores FormulaId without touching the stored values, so references to Expressions
            // stay intact.
            migrationBuilder.RenameColumn(
                name: "ExpressionId",
                table: "ExpressionFieldReferences",
                newName: "FormulaId");

            migrationBuilder.RenameIndex(
                name: "IX_ExpressionFieldReferences_ExpressionId",
                table: "ExpressionFieldReferences",
                newName: "IX_ExpressionFieldReferences_FormulaId");

            migrationBuilder.RenameColumn(
                name: "ExpressionId",
                table: "DashboardItemMeasures",
                newName: "FormulaId");

            migrationBuilder.RenameIndex(
                name: "IX_DashboardItemMeasures_ExpressionId",
                table: "DashboardItemMeasures",
                newName: "IX_DashboardItemMeasures_FormulaId");

            // Down gives OpenRows the same nullable text[] definition with an empty-list default
            // as Up does.
            migrationBuilder.AlterColumn<List<string>>(
                name: "OpenRows",
                table: "DashboardItemPivotViewSettings",
                type: "text[]",
                nullable: true,
                defaultValue: new List<string>(),
                oldClrType: typeof(List<string>),
                oldType: "text[]",
                oldNullable: true,
                oldDefaultValue: new List<string>());

            migrationBuilder.AlterColumn<List<string>>(
                name: "OpenColumns",
                table: "DashboardItemPivotViewSettings",
                type: "text[]",
                nullable: true,
                defaultValue: new List<string>(),
                oldClrType: typeof(List<string>),
                oldType: "text[]",
                oldNullable: true,
                oldDefaultValue: new List<string>());

            // The restored constraints use the old names and keep cascade delete, matching the
            // schema before Up ran.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_FormulaId",
                table: "DashboardItemMeasures",
                column: "FormulaId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ExpressionFieldReferences_Expressions_FormulaId",
                table: "ExpressionFieldReferences",
                column: "FormulaId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
