/*
 * Entity Framework Core migration for PostgreSQL that adds two dashboard settings tables and then
 * fills them from a SQL script. Up first creates a base settings table tied to a dashboard item
 * field, then a KPI settings table whose rows extend base rows, then indexes, and only then runs
 * the data script, so the script can rely on both tables existing. Down drops the tables in the
 * reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using System;
using System.IO;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Migration("20240923135748_Add_KpiDataSettings"), DbContext(typeof(ZaldeTecDatabaseContext))]
    public partial class Add_KpiDataSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Create table DashboardItemBaseDataSettings
            migrationBuilder.CreateTable(
                name: "DashboardItemBaseDataSettings",
                columns: table => new {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DashboardItemFieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table => {
                    // Id is an identity-by-default column, so PostgreSQL assigns it unless an
                    // insert supplies a value.
                    table.PrimaryKey("PK_DashboardItemBaseDataSettings", x => x.Id);
                    // Deleting a DashboardItemFields row cascades to its base settings rows.
                    table.ForeignKey(
                        name: "FK_DashboardItemBaseDataSettings_DashboardItemFields_Dashboard~",
                        column: x => x.DashboardItemFieldId,
                        principalTable: "DashboardItemFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Create table DashboardItemKpiDataSettings
            migrationBuilder.CreateTable(
                name: "DashboardItemKpiDataSettings",
                columns: table => new {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    CardSortId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table => {
                    // Id is not generated here. It also has a foreign key to the base table, so
                    // each KPI row reuses its base row's Id, and a base row has at most one KPI
                    // row.
                    table.PrimaryKey("PK_DashboardItemKpiDataSettings", x => x.Id);
                    // Deleting a base settings row also removes its KPI row, so a cascade from a
                    // field reaches both tables.
                    table.ForeignKey(
                        name: "FK_DashboardItemKpiDataSettings_DashboardItemBaseDataSettings_~",
                        column: x => x.Id,
                        principalTable: "DashboardItemBaseDataSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a sort removes every KPI settings row that uses it as its card
                    // sort.
                    table.ForeignKey(
                        name: "FK_DashboardItemKpiDataSettings_DashboardItemSorts_CardSortId",
                        column: x => x.CardSortId,
                        principalTable: "DashboardItemSorts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index foreign key columns on its own. This index serves lookups
            // by field and the cascade from DashboardItemFields.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemBaseDataSettings_DashboardItemFieldId",
                table: "DashboardItemBaseDataSettings",
                column: "DashboardItemFieldId");

            // This index serves the cascade and lookups from DashboardItemSorts.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemKpiDataSettings_CardSortId",
                table: "DashboardItemKpiDataSettings",
                column: "CardSortId");

            // Perform data migration
            var dataMigrationSql = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_kpi_data_settings.sql");
            // The script path is resolved against the running application's base directory. If the
            // file is not there, File.ReadAllText throws and Up stops.
            migrationBuilder.Sql(File.ReadAllText(dataMigrationSql));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) {
            // This table goes first because its foreign key points at the base table.
            migrationBuilder.DropTable(
                name: "DashboardItemKpiDataSettings");

            // Any rows the script inserted are dropped together with the tables, since Down runs
            // no reverse data script.
            migrationBuilder.DropTable(
                name: "DashboardItemBaseDataSettings");
        }
    }
}
