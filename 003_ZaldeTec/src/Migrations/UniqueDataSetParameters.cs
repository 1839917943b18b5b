/*
 * Makes each (EtlTableId, Name) pair in DataSetParameters unique by deleting duplicate rows and
 * then adding a unique index over those two columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250828132513_UniqueDataSetParameters")]
    public partial class UniqueDataSetParameters : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Numbers the rows of each (EtlTableId, Name) group by ascending Id and deletes all
            // but the first, so Ids 4, 7 and 9 sharing a pair leave only 4. This must run before
            // CreateIndex, which would otherwise fail on the duplicates.
            migrationBuilder.Sql("""
                WITH CTE AS
                    (SELECT *, ROW_NUMBER() OVER (PARTITION BY "EtlTableId", "Name" ORDER BY "Id") AS rn FROM "DataSetParameters")
                DELETE FROM "DataSetParameters" WHERE "Id" IN (SELECT "Id" FROM CTE WHERE rn > 1);
                """);

            migrationBuilder.CreateIndex(
                name: "IX_DataSetParameters_EtlTableId_Name",
                table: "DataSetParameters",
                columns: new[] { "EtlTableId", "Name" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only removes the index; rows deleted in Up are not restored.
            migrationBuilder.DropIndex(
                name: "IX_DataSetParameters_EtlTableId_Name",
                table: "DataSetParameters");
        }
    }
}
