/*
 * An EF Core migration that makes the index on EtlTableId in SectionAccessTableLoadSchedulers
 * unique, and Down makes it non-unique again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250904134026_SectionAccessTable_AddLoadSchedulerProperty")]
    public partial class SectionAccessTable_AddLoadSchedulerProperty : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old index is dropped first because the new one reuses its name, and creating it
            // while the old one exists would clash.
            migrationBuilder.DropIndex(
                name: "IX_SectionAccessTableLoadSchedulers_EtlTableId",
                table: "SectionAccessTableLoadSchedulers");

            // With unique set, each EtlTableId may appear in at most one row; if existing rows
            // already share a value, building the index fails.
            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableLoadSchedulers_EtlTableId",
                table: "SectionAccessTableLoadSchedulers",
                column: "EtlTableId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_SectionAccessTableLoadSchedulers_EtlTableId",
                table: "SectionAccessTableLoadSchedulers");

            // This recreates the index without uniqueness, so rows may again share an EtlTableId.
            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableLoadSchedulers_EtlTableId",
                table: "SectionAccessTableLoadSchedulers",
                column: "EtlTableId");
        }
    }
}
