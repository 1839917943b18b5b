/*
 * EF Core migration that makes ApplicationViewSettings.SelectedThemeId required. Up drops the
 * theme foreign key, deletes settings rows that have no theme, makes the column non-nullable, then
 * re-adds the key with cascade delete. Down makes the column nullable again and re-adds the key
 * without cascade.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations;

[DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20250818161801_ApplicationViewSettingsNowRequiredThemeId")]
public partial class ApplicationViewSettingsNowRequiredThemeId : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// Rows with a null SelectedThemeId must be removed before AlterColumn runs, or making the
    /// column non-nullable would fail. With cascade, deleting a theme also deletes every settings
    /// row that points to it.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Drop the existing foreign key constraint
        migrationBuilder.DropForeignKey(
            name: "FK_ApplicationViewSettings_Themes_SelectedThemeId",
            table: "ApplicationViewSettings");

        // Raw SQL with double-quoted identifiers. A settings row without a theme is deleted
        // outright rather than given a default theme.
        migrationBuilder.Sql(@"
            DELETE FROM ""ApplicationViewSettings""
            WHERE ""SelectedThemeId"" IS NULL;
            ");

        // Make the column non-nullable
        migrationBuilder.AlterColumn<int>(
            name: "SelectedThemeId",
            table: "ApplicationViewSettings",
            type: "integer",
            nullable: false,
            oldClrType: typeof(int),
            oldType: "integer",
            oldNullable: true,
            oldDefaultValue: null);

        // Recreate the foreign key constraint
        migrationBuilder.AddForeignKey(
            name: "FK_ApplicationViewSettings_Themes_SelectedThemeId",
            table: "ApplicationViewSettings",
            column: "SelectedThemeId",
            principalTable: "Themes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);
    }

    /// <summary>
    /// No onDelete is passed, so the key falls back to EF Core's default action instead of cascade.
    /// Rows deleted by Up are not restored.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drop the existing foreign key constraint
        migrationBuilder.DropForeignKey(
            name: "FK_ApplicationViewSettings_Themes_SelectedThemeId",
            table: "ApplicationViewSettings");

        // Make the column nullable
        migrationBuilder.AlterColumn<int>(
            name: "SelectedThemeId",
            table: "ApplicationViewSettings",
            type: "integer",
            nullable: true,
            oldClrType: typeof(int),
            oldType: "integer",
            oldNullable: false);

        // Recreate the foreign key constraint
        migrationBuilder.AddForeignKey(
            name: "FK_ApplicationViewSettings_Themes_SelectedThemeId",
            table: "ApplicationViewSettings",
            column: "SelectedThemeId",
            principalTable: "Themes",
            principalColumn: "Id");
    }
}
