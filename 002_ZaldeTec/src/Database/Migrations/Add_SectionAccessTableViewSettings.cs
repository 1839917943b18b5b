/*
 * Moves the nullable X, Y, Width and Height values of EtlTables rows whose Discriminator is
 * 'SectionAccessTable' into a new SectionAccessTableViewSettings table that holds one row per such
 * table. Up builds the new table and its index, copies the values with raw SQL, and only then
 * drops the old columns. Down reverses the schema change only.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Query;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251030101551_Add_SectionAccessTableViewSettings")]
    public class Add_SectionAccessTableViewSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id uses identity generation, so the copy step can leave it out and let PostgreSQL
            // number the new rows.
            migrationBuilder.CreateTable(
                name: "SectionAccessTableViewSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SectionAccessTableId = table.Column<int>(type: "integer", nullable: false),
                    X = table.Column<int>(type: "integer", nullable: true),
                    Y = table.Column<int>(type: "integer", nullable: true),
                    Width = table.Column<int>(type: "integer", nullable: true),
                    Height = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SectionAccessTableViewSettings", x => x.Id);
                    // Cascade delete means removing an EtlTables row also removes its view
                    // settings row.
                    table.ForeignKey(
                        name: "FK_SectionAccessTableViewSettings_EtlTables_SectionAccessTable~",
                        column: x => x.SectionAccessTableId,
                        principalTable: "EtlTables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique index allows at most one settings row per SectionAccessTableId, which
            // keeps the link one-to-one.
            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableViewSettings_SectionAccessTableId",
                table: "SectionAccessTableViewSettings",
                column: "SectionAccessTableId",
                unique: true);

            // Each matching EtlTables row yields one settings row whose SectionAccessTableId is
            // that row's Id. Rows whose four values are all null are still copied. Other
            // discriminators are skipped.
            migrationBuilder.Sql(@"insert into ""SectionAccessTableViewSettings"" (""SectionAccessTableId"", ""X"", ""Y"", ""Width"", ""Height"")
select ""Id"", ""X"", ""Y"", ""Width"", ""Height""
from ""EtlTables""
where ""Discriminator"" = 'SectionAccessTable';");

            // The columns are dropped only after the insert has read them; dropping them first
            // would lose the values.
            migrationBuilder.DropColumn(
                name: "Height",
                table: "EtlTables");

            migrationBuilder.DropColumn(
                name: "Width",
                table: "EtlTables");

            migrationBuilder.DropColumn(
                name: "X",
                table: "EtlTables");

            migrationBuilder.DropColumn(
                name: "Y",
                table: "EtlTables");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table first discards the stored settings before the columns come back.
            migrationBuilder.DropTable(
                name: "SectionAccessTableViewSettings");

            // The re-added columns are nullable with no default, so every EtlTables row gets null
            // in all four.
            migrationBuilder.AddColumn<int>(
                name: "Height",
                table: "EtlTables",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Width",
                table: "EtlTables",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "X",
                table: "EtlTables",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Y",
                table: "EtlTables",
                type: "integer",
                nullable: true);
        }
    }
}
