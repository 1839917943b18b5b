/*
 * Swaps the type of the OpenColumns column in DashboardItemPivotViewSettings: Up turns it into
 * nullable jsonb holding a list of string lists, and Down turns it back into a text[] array.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250217132031_PivotViewSettings_ChangeTypeColumn")]
    public partial class PivotViewSettings_ChangeTypeColumn : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is dropped and re-added under the same name rather than altered, so
            // existing values are discarded.
            migrationBuilder.DropColumn(
                name: "OpenColumns",
                table: "DashboardItemPivotViewSettings");

            // jsonb holds the nested list as one JSON value, such as [["a","b"],["c"]].
            migrationBuilder.AddColumn<List<List<string>>>(
                name: "OpenColumns",
                table: "DashboardItemPivotViewSettings",
                type: "jsonb",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "OpenColumns",
                table: "DashboardItemPivotViewSettings");

            // Restores the flat text[] shape with an empty-list default.
            migrationBuilder.AddColumn<List<string>>(
                name: "OpenColumns",
                table: "DashboardItemPivotViewSettings",
                type: "text[]",
                nullable: true,
                defaultValue: new List<string>());
        }
    }
}
