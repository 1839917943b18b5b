/*
 * Deletes duplicate drill-state rows that share a field and item pair, keeping the one with the
 * lowest Id, then replaces the field-only index with a unique index on both columns. Down swaps
 * the indexes back but cannot bring back the deleted rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations;

/// <inheritdoc />
[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20250911133131_DeleteDublicateDashboardItemDrillState")]
public partial class DeleteDublicateDashboardItemDrillState : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder) {
        // Rows are numbered within each pair in Id order, so a group with Ids 4, 9 and 12 keeps 4
        // and deletes 9 and 12. This must run before the unique index is created, or creating it
        // fails on the duplicates.
        migrationBuilder.Sql(@"WITH CTE AS (
SELECT *,
ROW_NUMBER() OVER (PARTITION BY ""DashboardItemFieldId"", ""DashboardItemId"" ORDER BY ""Id"") AS rn
FROM ""DashboardItemDrillStates""
)
DELETE FROM ""DashboardItemDrillStates""
WHERE ""Id"" IN (SELECT ""Id"" FROM CTE WHERE rn > 1);");
        migrationBuilder.DropIndex(
            name: "IX_DashboardItemDrillStates_DashboardItemFieldId",
            table: "DashboardItemDrillStates");

        // From here on, the database rejects any second row with the same pair.
        migrationBuilder.CreateIndex(
            name: "IX_DashboardItemDrillStates_DashboardItemFieldId_DashboardItem~",
            table: "DashboardItemDrillStates",
            columns: new[] { "DashboardItemFieldId", "DashboardItemId" },
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder) {
        migrationBuilder.DropIndex(
            name: "IX_DashboardItemDrillStates_DashboardItemFieldId_DashboardItem~",
            table: "DashboardItemDrillStates");

        migrationBuilder.CreateIndex(
            name: "IX_DashboardItemDrillStates_DashboardItemFieldId",
            table: "DashboardItemDrillStates",
            column: "DashboardItemFieldId",
            unique: false);
    }
}
