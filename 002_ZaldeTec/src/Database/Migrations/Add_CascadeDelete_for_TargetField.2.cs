/*
 * Switches the TargetField-to-Table foreign key to cascade deletes, so deleting a Table row also
 * deletes its TargetField rows; Down restores the key without a delete rule.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250617084047_Add_CascadeDelete_for_TargetField")]
    public partial class Add_CascadeDelete_for_TargetField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The delete rule of an existing key is not altered in place, so the key is dropped
            // and recreated under the same name.
            migrationBuilder.DropForeignKey(
                name: "FK_TargetField_Table_TableId",
                table: "TargetField");

            // Same column and principal key as before; only the delete rule changes.
            migrationBuilder.AddForeignKey(
                name: "FK_TargetField_Table_TableId",
                table: "TargetField",
                column: "TableId",
                principalTable: "Table",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_TargetField_Table_TableId",
                table: "TargetField");

            // Leaving out onDelete takes the builder's default of NoAction, so deleting a Table
            // that still has TargetField rows fails again.
            migrationBuilder.AddForeignKey(
                name: "FK_TargetField_Table_TableId",
                table: "TargetField",
                column: "TableId",
                principalTable: "Table",
                principalColumn: "Id");
        }
    }
}
