/*
 * An Entity Framework Core migration that applies a data fix by running one SQL script during Up;
 * Down is empty, so rolling it back leaves the data as the script changed it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260512104303_Add_Missing_EnableFlags_For_HiddenValues_In_Formatting")]
    public partial class Add_Missing_EnableFlags_For_HiddenValues_In_Formatting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script path is passed as a literal string, so moving or renaming the SQL file
            // means updating it here too.
            migrationBuilder.ExecuteSqlFile(
                "Migrations/Sql/DataFix/fix_missing_enable_flags_for_hidden_values_in_formatting.sql",
                false
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
