/*
 * Applying this migration runs raw SQL that sets IsActivation to false on the Themes row whose
 * ThemeId equals the context's default theme id, in the context's schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250715222956_ChangeSystemTheme")]
    public partial class ChangeSystemTheme : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The schema, table and column names are double-quoted, so they must match the
            // database's exact case.
            migrationBuilder.Sql($"UPDATE \"{ZaldeTecDatabaseContext.Schema}\".\"Themes\" " +
                $"SET \"IsActivation\"=false " +
                $"WHERE \"ThemeId\" = {ZaldeTecDatabaseContext.DefaultThemeId};");
        }
    }
}
