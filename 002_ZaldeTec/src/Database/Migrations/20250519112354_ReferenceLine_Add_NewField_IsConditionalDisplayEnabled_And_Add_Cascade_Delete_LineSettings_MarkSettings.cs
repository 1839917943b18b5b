/*
 * Entity Framework Core migration for ZaldeTecDatabaseContext. Up adds a required
 * IsConditionalDisplayEnabled flag to ReferenceLines and makes deletes of DashboardItemFields rows
 * cascade to dependent LineSettings and MarkSettings rows. Down reverses both changes. In each
 * direction the two foreign keys are dropped first and re-added last, so they are never re-created
 * while the old constraints still exist.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250519112354_ReferenceLine_Add_NewField_IsConditionalDisplayEnabled_And_Add_Cascade_Delete_LineSettings_MarkSettings")]
    public partial class ReferenceLine_Add_NewField_IsConditionalDisplayEnabled_And_Add_Cascade_Delete_LineSettings_MarkSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A foreign key's delete rule is changed here by dropping the constraint and re-adding
            // it under the same name, which is why these drops pair with the AddForeignKey calls
            // below.
            migrationBuilder.DropForeignKey(
                name: "FK_LineSettings_DashboardItemFields_ValueFieldId",
                table: "LineSettings");

            migrationBuilder.DropForeignKey(
                name: "FK_MarkSettings_DashboardItemFields_ConditionalTitleFieldId",
                table: "MarkSettings");

            // The false default fills every existing ReferenceLines row, so the non-nullable
            // column can be added to a table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "IsConditionalDisplayEnabled",
                table: "ReferenceLines",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // With Cascade, deleting a DashboardItemFields row also deletes each LineSettings row
            // whose ValueFieldId references it.
            migrationBuilder.AddForeignKey(
                name: "FK_LineSettings_DashboardItemFields_ValueFieldId",
                table: "LineSettings",
                column: "ValueFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Likewise, MarkSettings rows whose ConditionalTitleFieldId references a deleted field
            // are removed with it.
            migrationBuilder.AddForeignKey(
                name: "FK_MarkSettings_DashboardItemFields_ConditionalTitleFieldId",
                table: "MarkSettings",
                column: "ConditionalTitleFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_LineSettings_DashboardItemFields_ValueFieldId",
                table: "LineSettings");

            migrationBuilder.DropForeignKey(
                name: "FK_MarkSettings_DashboardItemFields_ConditionalTitleFieldId",
                table: "MarkSettings");

            // Dropping the column discards the stored flags, and re-applying Up resets them all to
            // false.
            migrationBuilder.DropColumn(
                name: "IsConditionalDisplayEnabled",
                table: "ReferenceLines");

            // No onDelete argument is given, so the restored constraints do not cascade.
            migrationBuilder.AddForeignKey(
                name: "FK_LineSettings_DashboardItemFields_ValueFieldId",
                table: "LineSettings",
                column: "ValueFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_MarkSettings_DashboardItemFields_ConditionalTitleFieldId",
                table: "MarkSettings",
                column: "ConditionalTitleFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");
        }
    }
}
