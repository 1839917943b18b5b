/*
 * Makes each UserId/DashboardId pair in FavouriteDashboards unique: Up deletes duplicate rows,
 * then adds a unique index; Down drops only the index, so the deleted rows stay gone.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250828164633_AddUniqueUserIdDashboardIdFovouriteDashboards")]
    public partial class AddUniqueUserIdDashboardIdFovouriteDashboards : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keeps the lowest Id for each UserId/DashboardId pair, so if one pair has Ids 4, 9
            // and 12, only 4 survives. The unique index below would fail to build over existing
            // duplicates.
            migrationBuilder.Sql(@"WITH CTE AS
(SELECT *, ROW_NUMBER() OVER (PARTITION BY ""UserId"", ""DashboardId"" ORDER BY ""Id"") AS rn FROM ""FavouriteDashboards"")
DELETE FROM ""FavouriteDashboards"" WHERE ""Id"" IN (SELECT ""Id"" FROM CTE WHERE rn > 1);");
            
            // Afterwards, inserting a UserId/DashboardId pair that is already present is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_FavouriteDashboards_UserId_DashboardId",
                table: "FavouriteDashboards",
                columns: new[] { "UserId", "DashboardId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_FavouriteDashboards_UserId_DashboardId",
                table: "FavouriteDashboards");
        }
    }
}
