/*
 * Deletes duplicate drill-state rows that share a field and dashboard item pair, then replaces the
 * single-column index on the field id with a unique index over both columns so the pair cannot
 * repeat. Down restores the non-unique single-column index, but it does not bring back any deleted
 * rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250911133131_DeleteDublicateDashboardItemDrillState")]
    public partial class DeleteDublicateDashboardItemDrillState: Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keeps the row with the lowest Id in each pair and deletes the rest. For example, Ids
            // 5, 9 and 12 get rn 1, 2 and 3, so 9 and 12 are removed.
            migrationBuilder.Sql(@"WITH CTE AS (
SELECT *,
ROW_NUMBER() OVER (PARTITION BY ""DashboardItemFieldId"", ""DashboardItemId"" ORDER BY ""Id"") AS rn
FROM ""DashboardItemDrillStates""
)
DELETE FROM ""DashboardItemDrillStates""
WHERE ""Id"" IN (SELECT ""Id"" FROM CTE WHERE rn > 1);", suppressTransaction: false);
            
            migrationBuilder.DropIndex(
                name: "IX_DashboardItemDrillStates_DashboardItemFieldId",
                table: "DashboardItemDrillStates");

            // This step must follow the delete, because a unique index cannot be built while
            // duplicates exist.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemDrillStates_DashboardItemFieldId_DashboardItem~",
                table: "DashboardItemDrillStates",
                columns: ["DashboardItemFieldId", "DashboardItemId"],
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_DashboardItemDrillStates_DashboardItemFieldId_DashboardItem~",
                table: "DashboardItemDrillStates");

            // Dropping the composite index first lets the old single-column index be recreated.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemDrillStates_DashboardItemFieldId",
                table: "DashboardItemDrillStates",
                column: "DashboardItemFieldId");
        }
    }
}
