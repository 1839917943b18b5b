/*
 * Adds a ZIndex column to DashboardItemBaseViewSettings and fills position, size and z-order there
 * from matching DashboardItemLayouts rows. Down removes only the new column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250514132528_Migrate_Layouts_to_DashboardItemBaseViewSettings")]
    public partial class Migrate_Layouts_to_DashboardItemBaseViewSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0 because the column is non-nullable with a default. It must exist
            // before the UPDATE below, which writes to it.
            migrationBuilder.AddColumn<int>(
                name: "ZIndex",
                table: "DashboardItemBaseViewSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0);
            
            // PostgreSQL UPDATE ... FROM joins on DashboardItemId. A zero layout value counts as
            // unset, so layout X=0 with view-settings X=5 keeps 5, while layout X=3 writes 3. View
            // settings without a matching layout are left unchanged.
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
            // The X, Y, Width and Height values that Up copied stay in place and are not reverted.
            migrationBuilder.DropColumn(
                name: "ZIndex",
                table: "DashboardItemBaseViewSettings");
        }
    }
}
