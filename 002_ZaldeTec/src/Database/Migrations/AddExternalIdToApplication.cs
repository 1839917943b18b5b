/*
 * Adds a required UUID column, ExternalId, to the Applications table, fills it with a
 * PostgreSQL-generated random value, and indexes it; Down undoes both steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [MigrationAttribute("20250423153412_AddExternalIdToApplication")]
    public partial class AddExternalIdToApplication : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The SQL default gives rows already in the table a value, so the column can be
            // non-nullable. Without it, adding a NOT NULL column to a populated table would fail.
            migrationBuilder.AddColumn<Guid>(
                name: "ExternalId",
                table: "Applications",
                type: "uuid",
                nullable: false,
                defaultValueSql: "gen_random_uuid()");

            // A non-unique index to speed up lookups by ExternalId.
            migrationBuilder.CreateIndex(
                name: "IX_Applications_ExternalId",
                table: "Applications",
                column: "ExternalId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before the column it covers, reversing Up's order.
            migrationBuilder.DropIndex(
                name: "IX_Applications_ExternalId",
                table: "Applications");

            // Dropping the column discards every stored ExternalId value.
            migrationBuilder.DropColumn(
                name: "ExternalId",
                table: "Applications");
        }
    }
}
