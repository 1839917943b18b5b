/*
 * Renames the DataSetTransformations column DataSetId to EtlTableId, along with its index and
 * foreign key, while the key still points at DataSets.Id with cascade delete; Down applies the
 * same steps in reverse to restore the old names.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250721114856_Add_EtlTableTransformation")]
    public partial class Add_EtlTableTransformation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped before the rename so it can be recreated under a name that
            // matches the new column.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetTransformations_DataSets_DataSetId",
                table: "DataSetTransformations");

            // Renaming, rather than dropping and adding a column, keeps the existing key values in
            // each row.
            migrationBuilder.RenameColumn(
                name: "DataSetId",
                table: "DataSetTransformations",
                newName: "EtlTableId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetTransformations_DataSetId",
                table: "DataSetTransformations",
                newName: "IX_DataSetTransformations_EtlTableId");

            // Recreated on the renamed column, so deleting a DataSets row still deletes its
            // transformation rows.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetTransformations_DataSets_EtlTableId",
                table: "DataSetTransformations",
                column: "EtlTableId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up step for step, so each name here must exactly match what Up created.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetTransformations_DataSets_EtlTableId",
                table: "DataSetTransformations");

            migrationBuilder.RenameColumn(
                name: "EtlTableId",
                table: "DataSetTransformations",
                newName: "DataSetId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetTransformations_EtlTableId",
                table: "DataSetTransformations",
                newName: "IX_DataSetTransformations_DataSetId");

            // Restores the original constraint name and column.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetTransformations_DataSets_DataSetId",
                table: "DataSetTransformations",
                column: "DataSetId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
