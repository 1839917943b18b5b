/*
 * Registers an Entity Framework Core migration for the ZaldeTec database context whose Up step
 * runs one SQL script from the graph config scripts, while Down is empty, so rolling back leaves
 * that script's changes in place.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260706122154_Restoring_Missing_UnitSuffix_In_AdditionalAxisY")]
    public partial class Restoring_Missing_UnitSuffix_In_AdditionalAxisY : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The relative script path and the false flag are passed as they stand to the
            // ExecuteSqlFile extension, which decides how both are used.
            migrationBuilder.ExecuteSqlFile(
                "Migrations/Sql/GraphConfigs/restore_missing_unit_suffix_in_additional_axis_y.sql",
                false
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
