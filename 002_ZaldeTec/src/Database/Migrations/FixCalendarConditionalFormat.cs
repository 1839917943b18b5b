/*
 * Registers a data migration for ZaldeTecDatabaseContext whose upgrade runs one SQL script through
 * the ExecuteSqlFile extension; Down has no steps, so rolling back leaves the script's changes in
 * place.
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
    [Migration("20260525141058_FixCalendarConditionalFormat")]
    public partial class FixCalendarConditionalFormat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script is found by this relative path, so moving or renaming the file breaks
            // this step.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataConfigs/fix_calendar_conditional_format.sql", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
