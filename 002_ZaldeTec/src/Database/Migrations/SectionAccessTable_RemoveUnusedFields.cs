/*
 * Schema migration for the database context that removes the DatabaseName, ReductionFieldName and
 * TableName columns from the SectionAccessTables table in Up and re-creates them in Down. The
 * identifier in the Migration attribute orders it among the other migrations when EF Core applies
 * or reverts them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250722140807_SectionAccessTable_RemoveUnusedFields")]
    /// <inheritdoc />
    public partial class SectionAccessTable_RemoveUnusedFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values, so rolling back cannot recover them.
            migrationBuilder.DropColumn(
                name: "DatabaseName",
                table: "SectionAccessTables");

            migrationBuilder.DropColumn(
                name: "ReductionFieldName",
                table: "SectionAccessTables");

            migrationBuilder.DropColumn(
                name: "TableName",
                table: "SectionAccessTables");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The columns come back as nullable text, so existing rows hold null after a rollback.
            migrationBuilder.AddColumn<string>(
                name: "DatabaseName",
                table: "SectionAccessTables",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReductionFieldName",
                table: "SectionAccessTables",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TableName",
                table: "SectionAccessTables",
                type: "text",
                nullable: true);
        }
    }
}
