/*
 * Rebuilds the foreign key from DashboardItemMeasures.ExpressionId to Expressions.Id so that
 * deleting an expression sets the measure's ExpressionId to null. Down rebuilds the same key with
 * NoAction, which puts back the earlier delete behaviour.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using ZaldeTec.DatabaseContext;


#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250911092716_DashboardItemMeasure_addSetNull")]
    public partial class DashboardItemMeasure_addSetNull : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The delete rule of an existing constraint cannot be changed in place, so the key is
            // dropped first; adding it under the same name before dropping would clash.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures");

            // SetNull only works if ExpressionId accepts null.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures");

            // With NoAction, the database rejects deleting an expression that is still referenced
            // by a measure.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
