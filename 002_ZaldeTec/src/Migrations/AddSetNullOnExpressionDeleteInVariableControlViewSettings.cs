/*
 * Redefines the foreign key from DashboardItemVariableControlViewSettings.ExpressionId to
 * Expressions.Id so that deleting an expression clears the reference instead of being refused. Up
 * and Down each drop the constraint and re-add it under the same name, changing only the delete
 * action.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260317111122_AddSetNullOnExpressionDeleteInVariableControlViewSettings")]
    public partial class AddSetNullOnExpressionDeleteInVariableControlViewSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The delete rule cannot be altered in place, so the constraint is dropped first. The
            // name must match the existing constraint exactly or the drop fails.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemVariableControlViewSettings_Expressions_Expres~",
                table: "DashboardItemVariableControlViewSettings");

            // With SetNull, deleting an expression writes null into ExpressionId of referencing
            // rows, so that column must allow nulls.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemVariableControlViewSettings_Expressions_Expres~",
                table: "DashboardItemVariableControlViewSettings",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting uses the same drop-then-add order as Up.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemVariableControlViewSettings_Expressions_Expres~",
                table: "DashboardItemVariableControlViewSettings");

            // NoAction makes the database reject deleting an expression that a settings row still
            // references.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemVariableControlViewSettings_Expressions_Expres~",
                table: "DashboardItemVariableControlViewSettings",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
