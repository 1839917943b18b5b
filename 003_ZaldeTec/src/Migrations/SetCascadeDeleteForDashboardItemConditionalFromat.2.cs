/*
 * Switches the delete rule of the foreign key from DashboardItemConditionalFormats.GridFieldId to
 * GridFields.Id, so that conditional formats follow their grid field when it is deleted, while
 * Down puts back the rule that blocks such deletes. Each direction drops the constraint and then
 * adds it again under the same name, because EF Core migrations have no operation that changes a
 * key's delete rule in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.DatabaseContext;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

#nullable disable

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
            // Обновляем DashboardItemConditionalFormats для безопасного удаления
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormats_GridFields_GridFieldId",
                table: "DashboardItemConditionalFormats"
            );

            // With Cascade, deleting a GridFields row also deletes every conditional format whose
            // GridFieldId matches it; for example, deleting field 7 removes all formats that point
            // to field 7.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormats_GridFields_GridFieldId",
                table: "DashboardItemConditionalFormats",
                column: "GridFieldId",
                principalTable: "GridFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Восстанавливаем исходные настройки внешних ключей
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemConditionalFormats_GridFields_GridFieldId",
                table: "DashboardItemConditionalFormats"
            );

            // With NoAction, the database refuses to delete a GridFields row while any conditional
            // format still refers to it, so those formats must be deleted first.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemConditionalFormats_GridFields_GridFieldId",
                table: "DashboardItemConditionalFormats",
                column: "GridFieldId",
                principalTable: "GridFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction
            );
        }
    }
}
