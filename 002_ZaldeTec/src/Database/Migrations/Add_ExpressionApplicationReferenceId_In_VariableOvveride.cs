/*
 * An EF Core migration that moves VariableOverrides from referencing Variables to referencing
 * ExpressionApplicationReferences, rewriting the data with external SQL scripts. Up drops the old
 * foreign key, adds the new column, runs a script to fill it, drops VariableId, indexes the new
 * column and only then adds the new foreign key. Down drops that key, runs a revert script and
 * renames the column and indexes back instead of re-creating them. The pivot-settings AlterColumn
 * calls state identical old and new definitions in both directions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using System;
using System.Collections.Generic;
using System.IO;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250113123035_Add_ExpressionApplicationReferenceId_In_VariableOvveride")]
    public class Add_ExpressionApplicationReferenceId_In_VariableOvveride : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old key is dropped first so that VariableId can be removed later in this method.
            migrationBuilder.DropForeignKey(
                name: "FK_VariableOverrides_Variables_VariableId",
                table: "VariableOverrides");

            // The default of 0 lets existing rows meet NOT NULL before the script writes real
            // values. Any row still at 0 must match an existing reference Id, or the foreign key
            // added at the end fails.
            migrationBuilder.AddColumn<int>(
                name: "ExpressionApplicationReferenceId",
                table: "VariableOverrides",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The path is resolved against AppContext.BaseDirectory, so the .sql file must be
            // present in the build output. File.ReadAllText throws if it is missing. The script
            // runs after AddColumn and before DropColumn, so it can read VariableId and write the
            // new column.
            var sqlUpFilePath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_expression_application_reference_id_in_variable_override.sql");
            migrationBuilder.Sql(File.ReadAllText(sqlUpFilePath));

            migrationBuilder.DropColumn(
                name: "VariableId",
                table: "VariableOverrides");

            // The unique index requires one override per owner and reference, so the script must
            // not produce duplicate OwnerId pairs.
            migrationBuilder.CreateIndex(
                name: "IX_VariableOverrides_ExpressionApplicationReferenceId",
                table: "VariableOverrides",
                column: "ExpressionApplicationReferenceId");

            migrationBuilder.CreateIndex(
                name: "IX_VariableOverrides_OwnerId_ExpressionApplicationReferenceId",
                table: "VariableOverrides",
                columns: new[] { "OwnerId", "ExpressionApplicationReferenceId" },
                unique: true);

            // Type, nullability and default match the old values, so this states the current
            // definition rather than changing it.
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

            // The key is added last so every value written by the script is checked against
            // ExpressionApplicationReferences. Deleting a reference then deletes its overrides.
            migrationBuilder.AddForeignKey(
                name: "FK_VariableOverrides_ExpressionApplicationReferences_Expressio~",
                table: "VariableOverrides",
                column: "ExpressionApplicationReferenceId",
                principalTable: "ExpressionApplicationReferences",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_VariableOverrides_ExpressionApplicationReferences_Expressio~",
                table: "VariableOverrides");

            // The revert script runs while the column still has its new name, so it must rewrite
            // ExpressionApplicationReferenceId in place before the rename.
            var sqlDownFilePath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_expression_application_reference_id_in_variable_override_revert.sql");
            migrationBuilder.Sql(File.ReadAllText(sqlDownFilePath));

            // Renaming keeps the data and both indexes, so the unique pair becomes OwnerId with
            // VariableId.
            migrationBuilder.RenameColumn(
                name: "ExpressionApplicationReferenceId",
                table: "VariableOverrides",
                newName: "VariableId");

            migrationBuilder.RenameIndex(
                name: "IX_VariableOverrides_OwnerId_ExpressionApplicationReferenceId",
                table: "VariableOverrides",
                newName: "IX_VariableOverrides_OwnerId_VariableId");

            migrationBuilder.RenameIndex(
                name: "IX_VariableOverrides_ExpressionApplicationReferenceId",
                table: "VariableOverrides",
                newName: "IX_VariableOverrides_VariableId");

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

            // The restored key checks the rewritten values against Variables.
            migrationBuilder.AddForeignKey(
                name: "FK_VariableOverrides_Variables_VariableId",
                table: "VariableOverrides",
                column: "VariableId",
                principalTable: "Variables",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
