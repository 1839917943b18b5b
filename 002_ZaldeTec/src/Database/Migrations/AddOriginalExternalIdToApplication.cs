/*
 * Adds a nullable OriginalExternalId column to Applications, fills each row with the ExternalId of
 * the row its OriginalId points to, and Down drops the column again.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250707152740_AddOriginalExternalIdToApplication")]
    public partial class AddOriginalExternalIdToApplication : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows can take the column before the backfill runs.
            migrationBuilder.AddColumn<Guid>(
                name: "OriginalExternalId",
                table: "Applications",
                type: "uuid",
                nullable: true);

            // Must follow AddColumn; rows whose OriginalId is null or matches no row get null from
            // the subquery.
            migrationBuilder.Sql("""
            UPDATE public."Applications" AS "A1"
            SET "OriginalExternalId" = (
            	SELECT "ExternalId"
            	FROM public."Applications" AS "A2"
            	WHERE "A2"."Id" = "A1"."OriginalId");
            """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Backfilled values are lost on rollback.
            migrationBuilder.DropColumn(
                name: "OriginalExternalId",
                table: "Applications");
        }
    }
}
