/*
 * Replaces the non-unique index on SectionAccessTables.ApplicationId with a unique index of the
 * same name, and Down restores the plain index.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250708142753_SectionAccessTable_Application_Relation")]
    public partial class SectionAccessTable_Application_Relation : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old index is dropped first because the new one reuses its name, so creating it
            // first would clash.
            migrationBuilder.DropIndex(
                name: "IX_SectionAccessTables_ApplicationId",
                table: "SectionAccessTables");

            // With unique set, each ApplicationId may appear in at most one row; this step fails
            // if duplicates already exist.
            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTables_ApplicationId",
                table: "SectionAccessTables",
                column: "ApplicationId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_SectionAccessTables_ApplicationId",
                table: "SectionAccessTables");

            // Omitting unique brings back the plain lookup index, which allows repeated
            // ApplicationId values again.
            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTables_ApplicationId",
                table: "SectionAccessTables",
                column: "ApplicationId");
        }
    }
}
