/*
 * An Entity Framework Core migration, tied to ZaldeTecDatabaseContext, that adds an index on
 * DataTransferJob.CreatedAt when applied and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260420082722_AddIndexDataTransferJobInfo")]
    public partial class AddIndexDataTransferJobInfo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No unique flag is given, so the index is non-unique.
            migrationBuilder.CreateIndex(
                name: "DataTransferJob_CreatedAt",
                table: "DataTransferJob",
                column: "CreatedAt");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name and table must match those in Up, or this call will not find the index to
            // drop.
            migrationBuilder.DropIndex(
                name: "DataTransferJob_CreatedAt",
                table: "DataTransferJob");
        }
    }
}
