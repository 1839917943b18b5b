/*
 * Replaces the PK_AccessDataType check constraint on DataSources with a version whose column names
 * are double-quoted, and Down restores the unquoted form.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250818144857_FixSnapshot")]
    public partial class FixSnapshot : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint is dropped first because it is re-added under the same name.
            migrationBuilder.DropCheckConstraint("PK_AccessDataType", "DataSources");

            // Rows with Category 3 pass with any AccessDataType, while any other row needs
            // AccessDataType 1, so Category 5 with AccessDataType 2 is rejected.
            migrationBuilder.AddCheckConstraint(
                name: "PK_AccessDataType",
                table: "DataSources",
                sql: "(\"Category\" = 3) OR (NOT \"Category\" = 3 AND \"AccessDataType\" = 1)");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the quoted version that Up added.
            migrationBuilder.DropCheckConstraint("PK_AccessDataType", "DataSources");

            // Same rule as Up, with unquoted column names.
            migrationBuilder.AddCheckConstraint(
                name: "PK_AccessDataType",
                table: "DataSources",
                sql: "(Category = 3) OR (NOT Category = 3 AND AccessDataType = 1)");
        }
    }
}
