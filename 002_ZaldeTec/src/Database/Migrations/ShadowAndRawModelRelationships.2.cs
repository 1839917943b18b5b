/*
 * Reverts this migration's schema changes: Down drops four model-relationship and shadow tables by
 * name, then removes the ModelRelationshipBaseSequence sequence.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class ShadowAndRawModelRelationships : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ModelRelationshipsRaw");

            migrationBuilder.DropTable(
                name: "ModelRelationshipsShadow");

            migrationBuilder.DropTable(
                name: "ModelRelationshipsShadowPreview");

            migrationBuilder.DropTable(
                name: "ShadowTablesInfo");

            // The sequence is removed last, after all four tables have been dropped.
            migrationBuilder.DropSequence(
                name: "ModelRelationshipBaseSequence");
        }
    }
}
