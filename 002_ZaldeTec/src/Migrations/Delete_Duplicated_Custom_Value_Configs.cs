/*
 * Migration that removes duplicate CustomValuesConfigs rows, adds a unique index on
 * DashboardItemId and Type, and changes the Expressions foreign key so that deleting an Expression
 * nulls ExpressionId. Up must delete the duplicates before creating the index, or the index
 * creation would fail on existing duplicate pairs.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251112133635_Delete_Duplicated_Custom_Value_Configs")]
    public partial class Delete_Duplicated_Custom_Value_Configs : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows are numbered per (DashboardItemId, Type) pair by descending Id, so only the
            // highest Id is kept; for Ids 4, 7 and 9 sharing a pair, 9 gets 1 and stays while 7
            // and 4 are deleted.
            migrationBuilder.Sql(
                """
                    WITH duplicates AS (
                    SELECT "Id",
                    ROW_NUMBER() OVER (PARTITION BY "DashboardItemId", "Type" ORDER BY "Id" DESC) as ROWNUMBER
                    FROM "CustomValuesConfigs")
                    DELETE FROM "CustomValuesConfigs"
                    WHERE "Id" IN (SELECT "Id" FROM duplicates WHERE ROWNUMBER > 1);
                    """
            );

            // The foreign key is dropped here and re-added below with a SetNull delete action.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs");

            migrationBuilder.CreateIndex(
                name: "IX_CustomValuesConfigs_DashboardItemId_Type",
                table: "CustomValuesConfigs",
                columns: new[] { "DashboardItemId", "Type" },
                unique: true);

            migrationBuilder.AddForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <summary>
        /// Reverses Up in the opposite order: the key is dropped, then the index.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs");

            migrationBuilder.DropIndex(
                name: "IX_CustomValuesConfigs_DashboardItemId_Type",
                table: "CustomValuesConfigs");

            // Without an onDelete argument, the key is re-added with EF Core's default NoAction
            // delete behaviour.
            migrationBuilder.AddForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id");
        }
    }
}
