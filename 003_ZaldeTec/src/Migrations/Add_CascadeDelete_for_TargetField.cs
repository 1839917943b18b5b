/*
 * Changes the foreign key from DashboardItemSorts.TargetFieldId to DashboardItemFields.Id so that
 * deleting a field row also deletes the sort rows that point at it. Down puts the key back without
 * that cascade.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DatabaseContext.ZaldeTecDatabaseContext))]
    [Migration("20250617084047_Add_CascadeDelete_for_TargetField")]
    public partial class Add_CascadeDelete_for_TargetField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MigrationBuilder has no operation that changes a foreign key's delete rule, so the
            // key is dropped first and then recreated under the same name.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts");

            // With Cascade, deleting a DashboardItemFields row removes every DashboardItemSorts
            // row whose TargetFieldId equals that row's Id.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts",
                column: "TargetFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in the same order, dropping the key before adding it back.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts");

            // No onDelete argument is passed, so the key uses AddForeignKey's default referential
            // action instead of Cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts",
                column: "TargetFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");
        }
    }
}
