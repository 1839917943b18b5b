/*
 * EF Core migration that makes the DashboardItemId index on DashboardItemBaseViewSettings unique
 * and links ApplicationViewSettings.SelectedThemeId to Themes through an indexed foreign key. Up
 * clears theme references that point at missing themes before it adds the constraint; Down drops
 * the key and both indexes and restores the non-unique index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250402125213_ApplicationView_Add_Link_Themes")]
    public partial class ApplicationView_Add_Link_Themes : Migration
    {
        /// <summary>
        /// The SQL cleanup has to run before AddForeignKey, because creating the constraint fails
        /// while any row holds a SelectedThemeId with no matching Themes row.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The existing index is dropped and recreated as unique, so this step fails if two
            // rows share a DashboardItemId.
            migrationBuilder.DropIndex(
                name: "IX_DashboardItemBaseViewSettings_DashboardItemId",
                table: "DashboardItemBaseViewSettings");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemBaseViewSettings_DashboardItemId",
                table: "DashboardItemBaseViewSettings",
                column: "DashboardItemId",
                unique: true);

            // The left join finds ids with no matching theme, and those ids are set to NULL. For
            // example, a row with SelectedThemeId 7 and no theme 7 becomes NULL. Rows that are
            // already NULL are left out by IS NOT NULL.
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

            migrationBuilder.AddForeignKey(
                name: "FK_ApplicationViewSettings_Themes_SelectedThemeId",
                table: "ApplicationViewSettings",
                column: "SelectedThemeId",
                principalTable: "Themes",
                principalColumn: "Id");
        }

        /// <summary>
        /// The nulled theme references are not brought back, since the ids set to NULL in Up are
        /// not recorded.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_ApplicationViewSettings_Themes_SelectedThemeId",
                table: "ApplicationViewSettings");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemBaseViewSettings_DashboardItemId",
                table: "DashboardItemBaseViewSettings");

            migrationBuilder.DropIndex(
                name: "IX_ApplicationViewSettings_SelectedThemeId",
                table: "ApplicationViewSettings");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemBaseViewSettings_DashboardItemId",
                table: "DashboardItemBaseViewSettings",
                column: "DashboardItemId");
        }
    }
}
