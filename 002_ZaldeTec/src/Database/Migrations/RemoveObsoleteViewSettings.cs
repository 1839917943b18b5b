/*
 * Schema migration for the PostgreSQL database of ZaldeTecDatabaseContext. Up deletes the slider
 * settings table with all its rows and drops three text columns from the variable-control settings
 * table. Down recreates the same columns and the same table with its key, foreign key and index.
 * Down rebuilds only the structure, so rows and values removed by Up stay lost after a rollback.
 */
using Microsoft.EntityFrameworkCore;
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20241219122645_RemoveObsoleteViewSettings")]
    public partial class RemoveObsoleteViewSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the table in PostgreSQL also removes its own foreign key to
            // DashboardItemVariableControlViewSettings and its index, so neither needs a separate
            // drop.
            migrationBuilder.DropTable(
                name: "DashboardItemSliderVariableControlViewSettings");

            // The three column drops discard any values stored in them; none depends on another,
            // so their order does not matter.
            migrationBuilder.DropColumn(
                name: "Delimiter",
                table: "DashboardItemVariableControlViewSettings");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "DashboardItemVariableControlViewSettings");

            migrationBuilder.DropColumn(
                name: "Values",
                table: "DashboardItemVariableControlViewSettings");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restored columns are nullable text, so every existing row gets null in them rather
            // than its earlier value.
            migrationBuilder.AddColumn<string>(
                name: "Delimiter",
                table: "DashboardItemVariableControlViewSettings",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Type",
                table: "DashboardItemVariableControlViewSettings",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Values",
                table: "DashboardItemVariableControlViewSettings",
                type: "text",
                nullable: true);

            // This table references DashboardItemVariableControlViewSettings.Id, and Up never
            // drops that table, so the principal already exists when this runs.
            migrationBuilder.CreateTable(
                name: "DashboardItemSliderVariableControlViewSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DashboardItemVariableControlViewSettingsId = table.Column<int>(type: "integer", nullable: false),
                    Max = table.Column<int>(type: "integer", nullable: false),
                    Min = table.Column<int>(type: "integer", nullable: false),
                    Step = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardItemSliderVariableControlViewSettings", x => x.Id);
                    // With cascade delete, removing a variable-control settings row also removes
                    // the slider settings rows that point to it.
                    table.ForeignKey(
                        name: "FK_DashboardItemSliderVariableControlViewSettings_DashboardIte~",
                        column: x => x.DashboardItemVariableControlViewSettingsId,
                        principalTable: "DashboardItemVariableControlViewSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index on the foreign key column restores the one that was dropped together with
            // the table in Up.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemSliderVariableControlViewSettings_DashboardIte~",
                table: "DashboardItemSliderVariableControlViewSettings",
                column: "DashboardItemVariableControlViewSettingsId");
        }
    }
}
