/*
 * Entity Framework Core migration that adds a nullable text column, TableViewSettings, to the
 * section_access table in Up and removes it again in Down, so applying and then reverting it
 * leaves the table's schema as before.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251030101551_Add_SectionAccessTableViewSettings")]
    public partial class Add_SectionAccessTableViewSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "TableViewSettings",
                table: "section_access",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any values stored in the column are lost when this runs.
            migrationBuilder.DropColumn(
                name: "TableViewSettings",
                table: "section_access");
        }
    }
}
