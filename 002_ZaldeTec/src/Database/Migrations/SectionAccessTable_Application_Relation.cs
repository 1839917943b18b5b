/*
 * Entity Framework Core migration that switches the ApplicationId index on SectionAccessTables
 * between unique (Up) and non-unique (Down), so each application can own at most one row after
 * applying it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using System;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250708142753_SectionAccessTable_Application_Relation")]
    public partial class SectionAccessTable_Application_Relation : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before being recreated because its uniqueness cannot be changed
            // in place and the new index reuses the same name.
            migrationBuilder.DropIndex(name: "IX_SectionAccessTables_ApplicationId", table: "SectionAccessTables");

            // Creation fails if existing rows already share an ApplicationId.
            migrationBuilder.CreateIndex(name: "IX_SectionAccessTables_ApplicationId", table: "SectionAccessTables",
                column: "ApplicationId", unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the unique index before restoring the plain one.
            migrationBuilder.DropIndex(name: "IX_SectionAccessTables_ApplicationId", table: "SectionAccessTables");

            migrationBuilder.CreateIndex(name: "IX_SectionAccessTables_ApplicationId", table: "SectionAccessTables",
                column: "ApplicationId", unique: false);
        }
    }
}
