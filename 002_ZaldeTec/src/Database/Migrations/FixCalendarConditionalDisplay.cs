/*
 * EF Core migration, tied to the ZaldeTec database context, whose upgrade step applies a
 * data-config SQL script; its Down step is empty, so rolling back leaves the script's changes in
 * place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260720085726_FixCalendarConditionalDisplay")]
    /// <inheritdoc />
    public partial class FixCalendarConditionalDisplay : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script path is relative, and the meaning of the false flag is set by the
            // ExecuteSqlFile extension.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataConfigs/fix_calendar_conditional_display.sql", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
