/*
 * Adds a ZIndex column to dashboard item view settings and fills the position, size and stacking
 * values from the matching layout rows. Up runs as a schema change followed by raw SQL, and Down
 * removes the column again.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250514132528_Migrate_Layouts_to_DashboardItemBaseViewSettings")]
    public partial class Migrate_Layouts_to_DashboardItemBaseViewSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null with default 0, so every existing row gets a value before the
            // update below reads it in its ELSE branches.
            migrationBuilder.AddColumn<int>(
                name: "ZIndex",
                table: "DashboardItemBaseViewSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Joins on DashboardItemId and treats 0 in a layout as unset. For example, a layout X
            // of 0 keeps a view-setting X of 5, while a layout X of 3 overwrites it. Rows with no
            // matching layout are left unchanged.
            migrationBuilder.Sql(@"
            UPDATE ""DashboardItemBaseViewSettings"" AS viewSettings
            SET
                ""X"" = CASE WHEN layouts.""X"" <> 0 THEN layouts.""X"" ELSE viewSettings.""X"" END,
                ""Y"" = CASE WHEN layouts.""Y"" <> 0 THEN layouts.""Y"" ELSE viewSettings.""Y"" END,
                ""Width"" = CASE WHEN layouts.""Width"" <> 0 THEN layouts.""Width"" ELSE viewSettings.""Width"" END,
                ""Height"" = CASE WHEN layouts.""Height"" <> 0 THEN layouts.""Height"" ELSE viewSettings.""Height"" END,
                ""ZIndex"" = CASE WHEN layouts.""ZIndex"" <> 0 THEN layouts.""ZIndex"" ELSE viewSettings.""ZIndex"" END
            FROM ""DashboardItemLayouts"" layouts
            WHERE viewSettings.""DashboardItemId"" = layouts.""DashboardItemId"";
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the column is dropped, so the X, Y, Width and Height values copied in Up are
            // not reverted.
            migrationBuilder.DropColumn(
                name: "ZIndex",
                table: "DashboardItemBaseViewSettings");
        }
    }
}
