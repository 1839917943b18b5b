/*
 * Adds an index on the OperationId column of the DataTransferJobInfo table, and drops it again
 * when the migration is rolled back.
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
            // No unique flag is passed, so the index is non-unique and rows may still share an
            // OperationId.
            migrationBuilder.CreateIndex(
                name: "IX_DataTransferJobInfo_OperationId",
                table: "DataTransferJobInfo",
                column: "OperationId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name must match the one given in Up, so the rollback drops exactly the index Up
            // created.
            migrationBuilder.DropIndex(
                name: "IX_DataTransferJobInfo_OperationId",
                table: "DataTransferJobInfo");
        }
    }
}
