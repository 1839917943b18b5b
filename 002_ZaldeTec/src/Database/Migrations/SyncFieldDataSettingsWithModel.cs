/*
 * Reshapes two dashboard-item settings tables. Up drops old columns from the pivot and heat-map
 * tables and adds new non-null columns with defaults. Down undoes the steps in reverse order. Down
 * re-creates the dropped columns empty; their old values are not copied back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// The pivot and heat-map data settings as their entities stand: the pivot sort's row or
    /// column (ApplyFor), key and sorting column stack, and the heat-map sort's axis (ApplyForAxis),
    /// in place of the columns of their first versions.
    /// </summary>
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260901000000_SyncFieldDataSettingsWithModel")]
    public partial class SyncFieldDataSettingsWithModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "Position", table: "DashboardItemPivotDataSettings");
            migrationBuilder.DropColumn(name: "BackgroundColor", table: "DashboardItemPivotDataSettings");
            migrationBuilder.DropColumn(name: "Style", table: "DashboardItemPivotDataSettings");
            // Because the new columns are non-null, the defaults fill existing pivot rows:
            // ApplyFor 0, Key an empty string and SortingColumnStack an empty list.
            migrationBuilder.AddColumn<int>(name: "ApplyFor", table: "DashboardItemPivotDataSettings", type: "integer", nullable: false, defaultValue: 0);
            migrationBuilder.AddColumn<string>(name: "Key", table: "DashboardItemPivotDataSettings", type: "text", nullable: false, defaultValue: "");
            // The default "[]" is an empty JSON array, so every existing row holds a valid jsonb
            // value.
            migrationBuilder.AddColumn<string>(name: "SortingColumnStack", table: "DashboardItemPivotDataSettings", type: "jsonb", nullable: false, defaultValue: "[]");

            // Any HeatbitDatasetId values are lost here. Down re-adds the column with 0 in every
            // row.
            migrationBuilder.DropColumn(name: "HeatbitDatasetId", table: "DashboardItemHeatMapDataSettings");
            // Existing heat-map rows get axis 0 through the default.
            migrationBuilder.AddColumn<int>(name: "ApplyForAxis", table: "DashboardItemHeatMapDataSettings", type: "integer", nullable: false, defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The added columns are dropped before the old ones return, mirroring Up from its last
            // step.
            migrationBuilder.DropColumn(name: "ApplyForAxis", table: "DashboardItemHeatMapDataSettings");
            migrationBuilder.AddColumn<int>(name: "HeatbitDatasetId", table: "DashboardItemHeatMapDataSettings", type: "integer", nullable: false, defaultValue: 0);

            migrationBuilder.DropColumn(name: "SortingColumnStack", table: "DashboardItemPivotDataSettings");
            migrationBuilder.DropColumn(name: "Key", table: "DashboardItemPivotDataSettings");
            migrationBuilder.DropColumn(name: "ApplyFor", table: "DashboardItemPivotDataSettings");
            // Style and BackgroundColor return as nullable, so existing rows hold null. Position
            // returns non-null and every row gets 0.
            migrationBuilder.AddColumn<string>(name: "Style", table: "DashboardItemPivotDataSettings", type: "jsonb", nullable: true);
            migrationBuilder.AddColumn<string>(name: "BackgroundColor", table: "DashboardItemPivotDataSettings", type: "text", nullable: true);
            migrationBuilder.AddColumn<int>(name: "Position", table: "DashboardItemPivotDataSettings", type: "integer", nullable: false, defaultValue: 0);
        }
    }
}
