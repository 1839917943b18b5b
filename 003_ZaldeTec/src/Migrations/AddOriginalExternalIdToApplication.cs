/*
 * Adds a nullable uuid column OriginalExternalId to Applications and fills it with the ExternalId
 * of the row that each application's OriginalId points to. Down removes the column again.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250707152740_AddOriginalExternalIdToApplication")]
    public partial class AddOriginalExternalIdToApplication : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column must be nullable because existing rows have no value until the backfill
            // below runs.
            migrationBuilder.AddColumn<Guid>(
                name: "OriginalExternalId",
                table: "Applications",
                type: "uuid",
                nullable: true);

            // This is a correlated subquery per row. If OriginalId is null or matches no row, the
            // column is set to NULL.
            migrationBuilder.Sql(
                @"UPDATE public.""Applications"" AS ""A1""
SET ""OriginalExternalId"" = (
	SELECT ""ExternalId""
	FROM public.""Applications"" AS ""A2""
	WHERE ""A2"".""Id"" = ""A1"".""OriginalId"");");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the backfilled values.
            migrationBuilder.DropColumn(
                name: "OriginalExternalId",
                table: "Applications");
        }
    }
}
