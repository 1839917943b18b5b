/*
 * Adds an Entity Framework Core migration that creates the heat map data settings table, keyed to
 * a base data settings row and linked to a sort row, then runs an extra SQL script read from disk.
 * Down reverses only the table creation.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260220082115_Add_HeatMapDataSettings")]
    public partial class Add_HeatMapDataSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "DashboardItemHeatMapDataSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    HeatbitDatasetId = table.Column<int>(type: "integer", nullable: false),
                    SortId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardItemHeatMapDataSettings", x => x.Id);
                    // Id is both the primary key and a foreign key to the base settings table, so
                    // each heat map row extends exactly one base row and is removed when that row
                    // is deleted.
                    table.ForeignKey(
                        name: "FK_DashboardItemHeatMapDataSettings_DashboardItemFieldBaseData~",
                        column: x => x.Id,
                        principalTable: "DashboardItemFieldBaseDataSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a sort row also deletes every heat map settings row that references
                    // it.
                    table.ForeignKey(
                        name: "FK_DashboardItemHeatMapDataSettings_DashboardItemSorts_SortId",
                        column: x => x.SortId,
                        principalTable: "DashboardItemSorts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemHeatMapDataSettings_SortId",
                table: "DashboardItemHeatMapDataSettings",
                column: "SortId");

            // Run additional SQL for migrations
            string sqlPath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/AddingData/add_heatmap_data_settings.sql");
            // The script is read from the application's output directory when the migration runs,
            // so a missing file makes File.ReadAllText throw and the migration fail. It runs after
            // the table and index are created.
            migrationBuilder.Sql(File.ReadAllText(sqlPath));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its keys and index.
            migrationBuilder.DropTable(
                name: "DashboardItemHeatMapDataSettings");
        }
    }
}
