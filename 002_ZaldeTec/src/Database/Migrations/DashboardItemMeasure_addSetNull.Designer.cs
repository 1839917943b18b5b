using ZaldeTec.Database.DbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using ZaldeTec.Database.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250911092716_DashboardItemMeasure_addSetNull")]
    public partial class DashboardItemMeasure_addSetNull : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures");

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull,
                onUpdate: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures");

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction,
                onUpdate: ReferentialAction.NoAction);
        }
    }
}
