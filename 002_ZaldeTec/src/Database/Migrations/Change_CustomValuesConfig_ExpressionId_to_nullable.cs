/*
 * Schema migration that lets CustomValuesConfigs.ExpressionId hold NULL, so a custom values config
 * no longer needs an expression. Up removes the foreign key to Expressions and the
 * DashboardItemAction check constraint, changes the column, then recreates both. The key comes
 * back without a delete action, while Down makes the column NOT NULL again with a default of 0 and
 * restores a cascading key. Both methods drop the dependent objects before altering the column and
 * add them back only afterwards.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251023095234_Change_CustomValuesConfig_ExpressionId_to_nullable")]
    public partial class Change_CustomValuesConfig_ExpressionId_to_nullable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Removed first so the column it references can be altered; it is recreated once the
            // change is done.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs");

            // The check constraint is taken off around the column change and put back below with
            // the same SQL.
            migrationBuilder.DropCheckConstraint(
                name: "CHK_DashboardItemActions",
                table: "DashboardItemAction");

            // The type stays integer; only nullability changes, so rows may now leave ExpressionId
            // NULL.
            migrationBuilder.AlterColumn<int>(
                name: "ExpressionId",
                table: "CustomValuesConfigs",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            // Each action type fixes which link may be set: type 0 needs FilterBookmarkId and no
            // DashboardId, type 1 the reverse, and type 2 neither. For example, a row with type 1,
            // DashboardId 5 and FilterBookmarkId NULL passes.
            migrationBuilder.AddCheckConstraint(
                name: "CHK_DashboardItemActions",
                table: "DashboardItemAction",
                sql: @"
                (""DashboardItemActionType"" = 0 AND ""FilterBookmarkId"" IS NOT NULL AND ""DashboardId"" IS NULL) OR
                (""DashboardItemActionType"" = 1 AND ""FilterBookmarkId"" IS NULL AND ""DashboardId"" IS NOT NULL) OR
                (""DashboardItemActionType"" = 2 AND ""FilterBookmarkId"" IS NULL AND ""DashboardId"" IS NULL)
            ");

            // Re-added with no onDelete argument, so unlike the key restored in Down, deleting an
            // Expression does not cascade to its configs.
            migrationBuilder.AddForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up in the same order: drop the key and constraint, alter the column,
            // then re-add both.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs");

            migrationBuilder.DropCheckConstraint(
                name: "CHK_DashboardItemActions",
                table: "DashboardItemAction");

            // Makes the column required again and gives it a default of 0.
            migrationBuilder.AlterColumn<int>(
                name: "ExpressionId",
                table: "CustomValuesConfigs",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            migrationBuilder.AddCheckConstraint(
                name: "CHK_DashboardItemActions",
                table: "DashboardItemAction",
                sql: @"
                (""DashboardItemActionType"" = 0 AND ""FilterBookmarkId"" IS NOT NULL AND ""DashboardId"" IS NULL) OR
                (""DashboardItemActionType"" = 1 AND ""FilterBookmarkId"" IS NULL AND ""DashboardId"" IS NOT NULL) OR
                (""DashboardItemActionType"" = 2 AND ""FilterBookmarkId"" IS NULL AND ""DashboardId"" IS NULL)
            ");

            // The restored key cascades, so deleting an Expression deletes the configs that
            // reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
