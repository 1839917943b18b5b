/*
 * Creates the table for pivot-style dashboard item settings and then runs a SQL script that is
 * read from disk. Each row shares its Id with a row in DashboardItemBaseDataSettings and points to
 * a row in DashboardItemSorts.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [MigrationAttribute("20240924121422_Add_PivotDataSettings")]
    public partial class Add_PivotDataSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "DashboardItemPivotDataSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    Position = table.Column<int>(type: "integer", nullable: false),
                    SortId = table.Column<int>(type: "integer", nullable: false),
                    BackgroundColor = table.Column<string>(type: "text", nullable: true),
                    Style = table.Column<string>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    // Id is both primary key and foreign key, so each row extends exactly one base
                    // settings row and takes its Id from that row rather than generating one.
                    table.PrimaryKey("PK_DashboardItemPivotDataSettings", x => x.Id);
                    // Deleting the base settings row also deletes its pivot settings row.
                    table.ForeignKey(
                        name: "FK_DashboardItemPivotDataSettings_DashboardItemBaseDataSetting~",
                        column: x => x.Id,
                        principalTable: "DashboardItemBaseDataSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SortId cannot be null, so every row needs a sort, and deleting a sort
                    // deletes the pivot settings that use it.
                    table.ForeignKey(
                        name: "FK_DashboardItemPivotDataSettings_DashboardItemSorts_SortId",
                        column: x => x.SortId,
                        principalTable: "DashboardItemSorts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes SortId for lookups and for the cascade deletes from DashboardItemSorts.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemPivotDataSettings_SortId",
                table: "DashboardItemPivotDataSettings",
                column: "SortId");
            
            // The path is resolved from the application's base directory, so the script must be
            // copied to the build output. ReadAllText throws if the file is missing, which fails
            // the migration.
            var sqlPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_pivot_data_settings.sql");
            // Runs after the table and index are created, so the script can refer to them.
            migrationBuilder.Sql(System.IO.File.ReadAllText(sqlPath));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its keys and index.
            migrationBuilder.DropTable(
                name: "DashboardItemPivotDataSettings");
        }
    }
}
