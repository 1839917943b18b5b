/*
 * Replaces the DataSources check constraint PK_AccessDataType so rows with Category 3 pass and any
 * other row needs AccessDataType 1; Up quotes the column names, Down restores them unquoted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250818144857_FixSnapshot")]
    public partial class FixSnapshot : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropped first because a constraint with the same name cannot be added while it still
            // exists.
            migrationBuilder.DropCheckConstraint(name: "PK_AccessDataType", table: "DataSources");
            migrationBuilder.AddCheckConstraint(
                name: "PK_AccessDataType",
                table: "DataSources",
                sql: "(\"Category\" = 3) OR (NOT \"Category\" = 3 AND \"AccessDataType\" = 1)");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(name: "PK_AccessDataType", table: "DataSources");
            migrationBuilder.AddCheckConstraint(
                name: "PK_AccessDataType",
                table: "DataSources",
                sql: "(Category = 3) OR (NOT Category = 3 AND AccessDataType = 1)");
        }
    }
}
