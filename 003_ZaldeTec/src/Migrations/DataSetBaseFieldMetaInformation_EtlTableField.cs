/*
 * Entity Framework Core migration that repoints the DataSetFieldMetaInformations reference column
 * from DataSetFieldId to EtlTableFieldId. Up drops the foreign key to DataSetFields, then renames
 * the column and its index while keeping the stored values. Down renames both back, then
 * re-creates the cascading foreign key.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251027135733_DataSetBaseFieldMetaInformation_EtlTableField")]
    public partial class DataSetBaseFieldMetaInformation_EtlTableField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped first because it is bound to DataSetFieldId and
            // DataSetFields; Up creates no replacement constraint.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFieldMetaInformations_DataSetFields_DataSetFieldId",
                table: "DataSetFieldMetaInformations");

            // A rename keeps the existing values, so no rows are copied or converted.
            migrationBuilder.RenameColumn(
                name: "DataSetFieldId",
                table: "DataSetFieldMetaInformations",
                newName: "EtlTableFieldId");

            // The new index name follows the IX_Table_Column pattern for the renamed column.
            migrationBuilder.RenameIndex(
                name: "IX_DataSetFieldMetaInformations_DataSetFieldId",
                table: "DataSetFieldMetaInformations",
                newName: "IX_DataSetFieldMetaInformations_EtlTableFieldId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in reverse order, so the column exists under its old name before the
            // foreign key refers to it.
            migrationBuilder.RenameColumn(
                name: "EtlTableFieldId",
                table: "DataSetFieldMetaInformations",
                newName: "DataSetFieldId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetFieldMetaInformations_EtlTableFieldId",
                table: "DataSetFieldMetaInformations",
                newName: "IX_DataSetFieldMetaInformations_DataSetFieldId");

            // Cascade delete means removing a DataSetFields row also removes its meta information
            // rows.
            migrationBuilder.AddForeignKey(
                name: "FK_DataSetFieldMetaInformations_DataSetFields_DataSetFieldId",
                table: "DataSetFieldMetaInformations",
                column: "DataSetFieldId",
                principalTable: "DataSetFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
