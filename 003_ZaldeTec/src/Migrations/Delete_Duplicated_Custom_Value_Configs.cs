/*
 * An EF Core migration that removes duplicate CustomValuesConfigs rows per DashboardItemId and
 * Type, then adds a unique index on that pair. It also re-creates the foreign key to Expressions
 * with set-null on delete. Down removes the index and restores the key, but not the deleted rows.
 */
#nullable disable

using ZaldeTec.DatabaseContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251112133635_Delete_Duplicated_Custom_Value_Configs")]
    public class Delete_Duplicated_Custom_Value_Configs : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keeps only the highest Id in each DashboardItemId and Type group. For example, Ids
            // 3, 7 and 9 in one group get row numbers 3, 2 and 1, so rows 3 and 7 are deleted.
            // This must run before CreateIndex, or building the unique index fails on the
            // duplicates.
            migrationBuilder.Sql(
            @"
                    WITH duplicates AS (
                    SELECT ""Id"",
                    ROW_NUMBER() OVER (PARTITION BY ""DashboardItemId"", ""Type"" ORDER BY ""Id"" DESC) as ROWNUMBER
                    FROM ""CustomValuesConfigs"")
                    DELETE FROM ""CustomValuesConfigs""
                    WHERE ""Id"" IN (SELECT ""Id"" FROM duplicates WHERE ROWNUMBER > 1);
                    ", suppressTransaction: false
            );

            migrationBuilder.DropForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs");

            migrationBuilder.CreateIndex(
                name: "IX_CustomValuesConfigs_DashboardItemId_Type",
                table: "CustomValuesConfigs",
                columns: new[] { "DashboardItemId", "Type" },
                unique: true);

            // Re-added so that deleting an Expression sets ExpressionId to null in the rows that
            // point to it.
            migrationBuilder.AddForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs");

            migrationBuilder.DropIndex(
                name: "IX_CustomValuesConfigs_DashboardItemId_Type",
                table: "CustomValuesConfigs");

            // No onDelete is given here, so EF's default referential action applies instead of
            // set-null.
            migrationBuilder.AddForeignKey(
                name: "FK_CustomValuesConfigs_Expressions_ExpressionId",
                table: "CustomValuesConfigs",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id");
        }
    }
}
