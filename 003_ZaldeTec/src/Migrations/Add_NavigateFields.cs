/*
 * Moves each reference-line condition onto a required link to its parent reference-line display
 * and drops the DashboardItemConditionalDisplayId column. Up copies the old link into the new
 * column first, then drops the old column, makes the new one non-null and re-adds the foreign key
 * with cascade delete. Down restores the schema but not the copied data.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250520124611_Add_NavigateFields")]
    public partial class Add_NavigateFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Fills a null ReferenceLineConditionalDisplayId from the old column. For example, a
            // row (null, 7) becomes (7, 7). This must run before the drop below, or the values are
            // lost, and before the NOT NULL change, which fails on remaining nulls. Each copied id
            // must also exist in ReferenceLineConditionalDisplays, or the new foreign key fails.
            migrationBuilder.Sql("""
                                 update "ReferenceLineConditionalDisplayConditions"
                                 set "ReferenceLineConditionalDisplayId" = "DashboardItemConditionalDisplayId"
                                 where "ReferenceLineConditionalDisplayId" is null;
                                 """);

            // The key on this column is dropped so the column can be altered, and it is re-added
            // afterwards.
            migrationBuilder.DropForeignKey(
                name: "FK_ReferenceLineConditionalDisplayConditions_ReferenceLineCond~",
                table: "ReferenceLineConditionalDisplayConditions");

            migrationBuilder.DropColumn(
                name: "DashboardItemConditionalDisplayId",
                table: "ReferenceLineConditionalDisplayConditions");

            migrationBuilder.AlterColumn<int>(
                name: "ReferenceLineConditionalDisplayId",
                table: "ReferenceLineConditionalDisplayConditions",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // Cascade means deleting a display now deletes its conditions.
            migrationBuilder.AddForeignKey(
                name: "FK_ReferenceLineConditionalDisplayConditions_ReferenceLineCond~",
                table: "ReferenceLineConditionalDisplayConditions",
                column: "ReferenceLineConditionalDisplayId",
                principalTable: "ReferenceLineConditionalDisplays",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_ReferenceLineConditionalDisplayConditions_ReferenceLineCond~",
                table: "ReferenceLineConditionalDisplayConditions");

            // The column becomes nullable again, but the values copied by Up remain.
            migrationBuilder.AlterColumn<int>(
                name: "ReferenceLineConditionalDisplayId",
                table: "ReferenceLineConditionalDisplayConditions",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            // Every existing row gets 0 here, so the old links are not restored.
            migrationBuilder.AddColumn<int>(
                name: "DashboardItemConditionalDisplayId",
                table: "ReferenceLineConditionalDisplayConditions",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The key is re-added without the cascade option.
            migrationBuilder.AddForeignKey(
                name: "FK_ReferenceLineConditionalDisplayConditions_ReferenceLineCond~",
                table: "ReferenceLineConditionalDisplayConditions",
                column: "ReferenceLineConditionalDisplayId",
                principalTable: "ReferenceLineConditionalDisplays",
                principalColumn: "Id");
        }
    }
}
