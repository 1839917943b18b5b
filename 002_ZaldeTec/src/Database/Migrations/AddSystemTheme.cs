using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// The system theme row (Themes.IsSystem, also the default theme), which ChangeSystemTheme, ChangeNumber3SystemTheme
    /// and RestoreSystemThemeFontSize update in place and ApplicationRepository.CreateAsync gives every new application
    /// (ApplicationViewSettings.SelectedThemeId is required). No migration of the history inserted it; dated just before
    /// ChangeSystemTheme so that those migrations bring it to its current name and settings. A database that already has
    /// a system theme is left as it is.
    /// </summary>
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250715222955_AddSystemTheme")]
    public partial class AddSystemTheme : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("""
                INSERT INTO "Themes" ("Name", "IsDefault", "IsSystem", "DateCreated")
                SELECT 'Тема по умолчанию', true, true, now() at time zone 'utc'
                WHERE NOT EXISTS (SELECT 1 FROM "Themes" WHERE "IsSystem");
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
