/*
 * Registered against ZaldeTecDatabaseContext, this data-fix migration's Up step runs one SQL
 * script, and EF Core applies it after any pending migration whose identifier sorts earlier.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260805124043_RestoreSystemThemeFontSize")]
    public class RestoreSystemThemeFontSize : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rolling back does not undo this step because Down is empty, so the script's data
            // changes remain.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/restore_system_theme_font_size.sql");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
