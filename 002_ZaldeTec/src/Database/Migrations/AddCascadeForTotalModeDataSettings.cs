/*
 * Changes the foreign key from TotalModeDataSettings.DashboardItemFieldId to
 * DashboardItemFields.Id so that deleting a dashboard item field also deletes its total-mode
 * settings rows. Down puts back the key without a delete action.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251017091506_AddCascadeForTotalModeDataSettings")]
    /// <inheritdoc />
    public partial class AddCascadeForTotalModeDataSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped and re-created because its delete behaviour is changed by
            // replacing it. The name must match the existing constraint exactly, so all four calls
            // use the same string.
            migrationBuilder.DropForeignKey(
                name: "FK_TotalModeDataSettings_DashboardItemFields_DashboardItemFiel~",
                table: "TotalModeDataSettings");

            // With Cascade, the database deletes dependent settings rows together with their
            // field.
            migrationBuilder.AddForeignKey(
                name: "FK_TotalModeDataSettings_DashboardItemFields_DashboardItemFiel~",
                table: "TotalModeDataSettings",
                column: "DashboardItemFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_TotalModeDataSettings_DashboardItemFields_DashboardItemFiel~",
                table: "TotalModeDataSettings");

            // With no onDelete argument, the key returns to the default referential action.
            migrationBuilder.AddForeignKey(
                name: "FK_TotalModeDataSettings_DashboardItemFields_DashboardItemFiel~",
                table: "TotalModeDataSettings",
                column: "DashboardItemFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");
        }
    }
}
