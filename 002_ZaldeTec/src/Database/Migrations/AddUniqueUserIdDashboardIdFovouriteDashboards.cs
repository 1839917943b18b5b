/*
 * Makes each UserId and DashboardId pair in FavouriteDashboards unique by deleting duplicate rows
 * and then adding a unique index; Down only removes the index.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20250828164633_AddUniqueUserIdDashboardIdFovouriteDashboards")]
public partial class AddUniqueUserIdDashboardIdFovouriteDashboards : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rows of each pair are numbered by Id and all but the first are deleted, so Ids 4 and 9
        // for one pair keep 4; this must precede CreateIndex, which fails on existing duplicates.
        migrationBuilder.Sql("WITH CTE AS\n(SELECT *, ROW_NUMBER() OVER (PARTITION BY \"UserId\", \"DashboardId\" ORDER BY \"Id\") AS rn FROM \"FavouriteDashboards\")\nDELETE FROM \"FavouriteDashboards\" WHERE \"Id\" IN (SELECT \"Id\" FROM CTE WHERE rn > 1);");

        migrationBuilder.CreateIndex(
            name: "IX_FavouriteDashboards_UserId_DashboardId",
            table: "FavouriteDashboards",
            columns: new[] { "UserId", "DashboardId" },
            unique: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The deleted duplicate rows are not restored.
        migrationBuilder.DropIndex(
            name: "IX_FavouriteDashboards_UserId_DashboardId",
            table: "FavouriteDashboards");
    }
}
