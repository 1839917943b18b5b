/*
 * Makes the index on EtlTableId in SectionAccessTableLoadSchedulers unique, so each EtlTableId can
 * belong to at most one row, while Down turns it back into a plain index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250904134026_SectionAccessTable_AddLoadSchedulerProperty")]
    public partial class SectionAccessTable_AddLoadSchedulerProperty : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MigrationBuilder has no operation that changes an existing index's uniqueness, so
            // the index is dropped first and recreated under the same name.
            migrationBuilder.DropIndex(
                name: "IX_SectionAccessTableLoadSchedulers_EtlTableId",
                table: "SectionAccessTableLoadSchedulers");

            // This fails if existing rows already share an EtlTableId, so such duplicates must be
            // resolved before applying.
            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableLoadSchedulers_EtlTableId",
                table: "SectionAccessTableLoadSchedulers",
                column: "EtlTableId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_SectionAccessTableLoadSchedulers_EtlTableId",
                table: "SectionAccessTableLoadSchedulers");

            // Leaving out unique restores a non-unique index, so duplicate EtlTableId values are
            // allowed again.
            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableLoadSchedulers_EtlTableId",
                table: "SectionAccessTableLoadSchedulers",
                column: "EtlTableId");
        }
    }
}
