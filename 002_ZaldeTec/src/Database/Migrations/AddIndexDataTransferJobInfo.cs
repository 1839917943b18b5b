/*
 * EF Core migration that replaces the single-column EtlTableId index on DataTransferJobInfos with
 * a composite index on EtlTableId and Id, and restores the old index on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260420082722_AddIndexDataTransferJobInfo")]
    public partial class AddIndexDataTransferJobInfo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_DataTransferJobInfos_EtlTableId",
                table: "DataTransferJobInfos");

            // With EtlTableId leading, lookups filtering on EtlTableId alone can still use this
            // index, and rows come ordered by Id within each EtlTableId.
            migrationBuilder.CreateIndex(
                name: "IX_DataTransferJobInfos_EtlTableId_Id",
                table: "DataTransferJobInfos",
                columns: new[] { "EtlTableId", "Id" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in reverse order, dropping the composite index before restoring the
            // single-column one.
            migrationBuilder.DropIndex(
                name: "IX_DataTransferJobInfos_EtlTableId_Id",
                table: "DataTransferJobInfos");

            migrationBuilder.CreateIndex(
                name: "IX_DataTransferJobInfos_EtlTableId",
                table: "DataTransferJobInfos",
                column: "EtlTableId");
        }
    }
}
