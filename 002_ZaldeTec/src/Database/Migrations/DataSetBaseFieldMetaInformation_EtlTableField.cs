/*
 * Entity Framework Core migration that repoints the DataSetFieldMetaInformations key column from
 * DataSetFieldId to EtlTableFieldId. Up drops the foreign key to DataSetFields, then renames the
 * column and its index; Down renames both back and recreates that foreign key with cascade delete.
 * Column data is kept, since only renames are applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20251027135733_DataSetBaseFieldMetaInformation_EtlTableField")]
    /// <inheritdoc />
    public partial class DataSetBaseFieldMetaInformation_EtlTableField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropped first, under its old name, so the link to DataSetFields is gone before its
            // column is renamed; Up adds no replacement constraint.
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetFieldMetaInformations_DataSetFields_DataSetFieldId",
                table: "DataSetFieldMetaInformations");

            migrationBuilder.RenameColumn(
                name: "DataSetFieldId",
                table: "DataSetFieldMetaInformations",
                newName: "EtlTableFieldId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetFieldMetaInformations_DataSetFieldId",
                table: "DataSetFieldMetaInformations",
                newName: "IX_DataSetFieldMetaInformations_EtlTableFieldId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This rename comes before AddForeignKey below, which needs the DataSetFieldId column
            // to exist.
            migrationBuilder.RenameColumn(
                name: "EtlTableFieldId",
                table: "DataSetFieldMetaInformations",
                newName: "DataSetFieldId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetFieldMetaInformations_EtlTableFieldId",
                table: "DataSetFieldMetaInformations",
                newName: "IX_DataSetFieldMetaInformations_DataSetFieldId");

            // Deleting a DataSetFields row again removes its dependent meta information rows.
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
