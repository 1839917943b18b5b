/*
 * Changes what the database does to sub-dataset tree nodes when their referenced dataset row is
 * deleted: Up makes the foreign key refuse such deletes, and Down restores cascading removal of
 * the nodes.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250401134127_AllowRemoveSubDatasetsParentDataset")]
    public partial class AllowRemoveSubDatasetsParentDataset : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint must be dropped first, since the replacement reuses the same name
            // on the same table.
            migrationBuilder.DropForeignKey(
                name: "FK_SubDatasetTreeNodes_DataSets_DatasetId",
                table: "SubDatasetTreeNodes");

            // With Restrict, deleting a DataSets row still referenced by any node's DatasetId
            // fails, so those nodes must be removed or repointed beforehand.
            migrationBuilder.AddForeignKey(
                name: "FK_SubDatasetTreeNodes_DataSets_DatasetId",
                table: "SubDatasetTreeNodes",
                column: "DatasetId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_SubDatasetTreeNodes_DataSets_DatasetId",
                table: "SubDatasetTreeNodes");

            // Cascade here means deleting a dataset again deletes every node pointing at it along
            // with it.
            migrationBuilder.AddForeignKey(
                name: "FK_SubDatasetTreeNodes_DataSets_DatasetId",
                table: "SubDatasetTreeNodes",
                column: "DatasetId",
                principalTable: "DataSets",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
