using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250721114856_Add_EtlTableTransformation")]
    public partial class Add_EtlTableTransformation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DataSetTransformations_DataSets_DataSetId",
                table: "DataSetTransformations");

            migrationBuilder.RenameColumn(
                name: "DataSetId",
                table: "DataSetTransformations",
                newName: "EtlTableId");

            migrationBuilder.RenameIndex(
                name: "IX_DataSetTransformations_DataSetId",
                table: "DataSetTransformations",
                newName: "IX_DataSetTransformations_EtlTableId");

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
