/*
 * EF Core migration that removes the OriginalDataSetId column from SectionAccessTables, along with
 * its foreign key to DataSets and its index. Down rebuilds all three in reverse order: column,
 * then index, then foreign key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250716135722_SectionAccessTable_RemoveOriginalDataSet")]
    public partial class SectionAccessTable_RemoveOriginalDataSet : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign key and index both depend on the column, so they are dropped before the
            // column itself.
            migrationBuilder.DropForeignKey(
                name: "FK_SectionAccessTables_DataSets_OriginalDataSetId",
                table: "SectionAccessTables");

            migrationBuilder.DropIndex(
                name: "IX_SectionAccessTables_OriginalDataSetId",
                table: "SectionAccessTables");

            migrationBuilder.DropColumn(
                name: "OriginalDataSetId",
                table: "SectionAccessTables");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0 here, not their former ids, since Up discarded those values; a
            // non-nullable column needs this default to be added to a populated table.
            migrationBuilder.AddColumn<int>(
                name: "OriginalDataSetId",
                table: "SectionAccessTables",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTables_OriginalDataSetId",
                table: "SectionAccessTables",
                column: "OriginalDataSetId");

            // Once restored, deleting a DataSet cascades to the SectionAccessTables rows that
            // reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_SectionAccessTables_DataSets_OriginalDataSetId",
                table: "SectionAccessTables",
                column: "OriginalDataSetId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
