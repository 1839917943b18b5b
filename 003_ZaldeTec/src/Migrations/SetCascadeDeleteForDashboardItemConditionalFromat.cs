/*
 * Switches the foreign key from DashboardItemConditionalFormats.TargetFieldId to
 * DashboardItemFields.Id to cascading deletes, and Down restores the earlier behaviour. Each
 * direction drops the constraint and then re-creates it under the same name, so the two calls must
 * run in that order.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251110065141_SetCascadeDeleteForDashboardItemConditionalFromat")]
    public partial class SetCascadeDeleteForDashboardItemConditionalFromat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The existing constraint has to go first, because the re-added one reuses its exact
            // name.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_TargetF~",
                table: "DashboardItemConditionalFormats");

            // With Cascade, deleting a DashboardItemFields row also deletes every conditional
            // format whose TargetFieldId refers to it.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_TargetF~",
                table: "DashboardItemConditionalFormats",
                column: "TargetFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback mirrors Up: it drops the cascading constraint before re-creating the
            // original one.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_TargetF~",
                table: "DashboardItemConditionalFormats");

            // Without an onDelete argument, AddForeignKey falls back to its default,
            // ReferentialAction.NoAction, so deleting a referenced field is no longer cascaded.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormats_DashboardItemFields_TargetF~",
                table: "DashboardItemConditionalFormats",
                column: "TargetFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");
        }
    }
}
