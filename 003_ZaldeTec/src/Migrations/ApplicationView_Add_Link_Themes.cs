/*
 * Entity Framework Core migration that makes the DashboardItemId index on
 * DashboardItemBaseViewSettings unique and ties ApplicationViewSettings.SelectedThemeId to
 * Themes.Id with an index and foreign key. Up nulls dangling theme references before adding the
 * key; Down removes the key and index and restores the plain index.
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
    [Migration("20250402125213_ApplicationView_Add_Link_Themes")]
    public partial class ApplicationView_Add_Link_Themes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is dropped and recreated under the same name because it changes to unique.
            migrationBuilder.DropIndex(
                name: "IX_DashboardItemBaseViewSettings_DashboardItemId",
                table: "DashboardItemBaseViewSettings");

            // Creation fails if existing rows share a DashboardItemId value.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemBaseViewSettings_DashboardItemId",
                table: "DashboardItemBaseViewSettings",
                column: "DashboardItemId",
                unique: true);

            // Clears SelectedThemeId where no Themes row has that Id, e.g. a stored 7 with no
            // theme 7 becomes NULL; without this, AddForeignKey below would fail on such rows.
            migrationBuilder.Sql(@"
                UPDATE ""ApplicationViewSettings""
                SET ""SelectedThemeId"" = NULL
                WHERE ""SelectedThemeId"" IN (
                    SELECT ""ApplicationViewSettings"".""SelectedThemeId""
                    FROM ""ApplicationViewSettings""
                    LEFT JOIN ""Themes"" th
                    ON th.""Id"" = ""ApplicationViewSettings"".""SelectedThemeId""
                    WHERE th.""Id"" IS NULL AND ""SelectedThemeId"" IS NOT NULL
                )
            ");

            migrationBuilder.CreateIndex(
                name: "IX_ApplicationViewSettings_SelectedThemeId",
                table: "ApplicationViewSettings",
                column: "SelectedThemeId");

            // No onDelete is given here, so the builder's default delete behaviour applies.
            migrationBuilder.AddForeignKey(
                name: "FK_ApplicationViewSettings_Themes_SelectedThemeId",
                table: "ApplicationViewSettings",
                column: "SelectedThemeId",
                principalTable: "Themes",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key goes first so the index it uses can be dropped afterwards.
            migrationBuilder.DropForeignKey(
                name: "FK_ApplicationViewSettings_Themes_SelectedThemeId",
                table: "ApplicationViewSettings");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemBaseViewSettings_DashboardItemId",
                table: "DashboardItemBaseViewSettings");

            migrationBuilder.DropIndex(
                name: "IX_ApplicationViewSettings_SelectedThemeId",
                table: "ApplicationViewSettings");

            // Restores the non-unique index; the nulled theme references are not brought back.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemBaseViewSettings_DashboardItemId",
                table: "DashboardItemBaseViewSettings",
                column: "DashboardItemId");
        }
    }
}
