/*
 * Entity Framework Core migration that adds four nullable integer columns, Height, Width, X and Y,
 * to the SectionAccessTables table in Up, and removes the same four in Down so the schema returns
 * to its prior shape.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250801151109_SectionAccessTable_ViewSettings")]
    public partial class SectionAccessTable_ViewSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column is nullable, so rows that already exist need no default value and simply
            // hold NULL until code writes a value.
            migrationBuilder.AddColumn<int>(
                name: "Height",
                table: "SectionAccessTables",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Width",
                table: "SectionAccessTables",
                type: "integer",
                nullable: true);

            // X and Y follow the same pattern as Height and Width, with the integer type and
            // nullable.
            migrationBuilder.AddColumn<int>(
                name: "X",
                table: "SectionAccessTables",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Y",
                table: "SectionAccessTables",
                type: "integer",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns deletes any values stored in them, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "Height",
                table: "SectionAccessTables");

            migrationBuilder.DropColumn(
                name: "Width",
                table: "SectionAccessTables");

            migrationBuilder.DropColumn(
                name: "X",
                table: "SectionAccessTables");

            migrationBuilder.DropColumn(
                name: "Y",
                table: "SectionAccessTables");
        }
    }
}
