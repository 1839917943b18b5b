/*
 * Deletes DataSetParameters rows that repeat an EtlTableId and Name pair, then adds a unique index
 * on that pair so such rows cannot return.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using ZaldeTec.Database.DbContext;
#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250828132513_UniqueDataSetParameters")]
    public partial class UniqueDataSetParameters : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows are numbered per pair by ascending Id, so the lowest Id is kept; Ids 4, 9, 12
            // get rn 1, 2, 3, and 9 and 12 are deleted.
            migrationBuilder.Sql(@"WITH CTE AS
    (SELECT *, ROW_NUMBER() OVER (PARTITION BY ""EtlTableId"", ""Name"" ORDER BY ""Id"") AS rn FROM ""DataSetParameters"")
DELETE FROM ""DataSetParameters"" WHERE ""Id"" IN (SELECT ""Id"" FROM CTE WHERE rn > 1);");

            // Must come after the delete, as a unique index cannot be built while duplicates
            // remain.
            migrationBuilder.CreateIndex(
                name: "IX_DataSetParameters_EtlTableId_Name",
                table: "DataSetParameters",
                columns: new[] { "EtlTableId", "Name" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back does not restore the deleted rows.
            migrationBuilder.DropIndex(
                name: "IX_DataSetParameters_EtlTableId_Name",
                table: "DataSetParameters");
        }
    }
}
