/*
 * An Entity Framework Core migration that drops three columns from the SectionAccessTables table
 * in Up and adds them back in Down. The attributes tie it to ZaldeTecDatabaseContext and give it
 * the identifier that the migrations history uses to order and record it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250722140807_SectionAccessTable_RemoveUnusedFields")]
    public partial class SectionAccessTable_RemoveUnusedFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each drop removes the column together with any values stored in it. Up keeps no
            // copy, so a rollback cannot bring that data back.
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
            // Down recreates the columns as nullable text, so existing rows come back holding null
            // in all three.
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
