/*
 * Replaces the existing index on ApplicationViewSettings.ApplicationId with a unique index of the
 * same name, so no two rows may share an ApplicationId; Down puts back the non-unique index.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250328161146_AddUniqueIndexToApplicationIdInApplicationViewSettings")]
    public partial class AddUniqueIndexToApplicationIdInApplicationViewSettings : Migration
    {
        /// <summary>
        /// The old index is dropped first because the new one reuses its name; creation fails if
        /// the table already holds duplicate ApplicationId values.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_ApplicationViewSettings_ApplicationId",
                table: "ApplicationViewSettings");

            migrationBuilder.CreateIndex(
                name: "IX_ApplicationViewSettings_ApplicationId",
                table: "ApplicationViewSettings",
                column: "ApplicationId",
                unique: true);
        }

        /// <summary>
        /// Mirrors Up in the same drop-then-create order, leaving an index without the uniqueness
        /// rule.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_ApplicationViewSettings_ApplicationId",
                table: "ApplicationViewSettings");

            migrationBuilder.CreateIndex(
                name: "IX_ApplicationViewSettings_ApplicationId",
                table: "ApplicationViewSettings",
                column: "ApplicationId");
        }
    }
}
