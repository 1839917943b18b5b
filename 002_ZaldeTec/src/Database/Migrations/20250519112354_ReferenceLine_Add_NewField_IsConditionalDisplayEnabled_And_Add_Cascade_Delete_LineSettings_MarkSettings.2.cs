/*
 * Changes the PostgreSQL "public" schema. Up adds a required boolean column to ReferenceLine and
 * ties the MarkId of LineSettings and MarkSettings rows to DrawingMarks.Id with cascading delete.
 * Down removes those two foreign keys.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [MigrationAttribute("20250519112354_ReferenceLine_Add_NewField_IsConditionalDisplayEnabled_And_Add_Cascade_Delete_LineSettings_MarkSettings")]
    public partial class ReferenceLine_Add_NewField_IsConditionalDisplayEnabled_And_Add_Cascade_Delete_LineSettings_MarkSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills every existing row, which lets a NOT NULL column be added
            // to a table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "IsConditionalDisplayEnabled",
                schema: "public",
                table: "ReferenceLine",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                comment: "Yêu cầu điều kiện hiển thị");

            // With Cascade, deleting a DrawingMarks row also deletes each LineSettings row whose
            // MarkId equals its Id. Creating the key fails if any existing non-null MarkId has no
            // matching DrawingMarks Id.
            migrationBuilder.AddForeignKey(
                name: "FK_LineSettings_DrawingMarks_MarkId",
                schema: "public",
                table: "LineSettings",
                column: "MarkId",
                principalSchema: "public",
                principalTable: "DrawingMarks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // This works the same way for MarkSettings: deleting a mark removes its MarkSettings
            // rows.
            migrationBuilder.AddForeignKey(
                name: "FK_MarkSettings_DrawingMarks_MarkId",
                schema: "public",
                table: "MarkSettings",
                column: "MarkId",
                principalSchema: "public",
                principalTable: "DrawingMarks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops locate constraints by name, so this name must match the one given in Up
            // exactly.
            migrationBuilder.DropForeignKey(
                name: "FK_LineSettings_DrawingMarks_MarkId",
                schema: "public",
                table: "LineSettings");

            migrationBuilder.DropForeignKey(
                name: "FK_MarkSettings_DrawingMarks_MarkId",
                schema: "public",
                table: "MarkSettings");
        }
    }
}
