/*
 * Moves each reference-line display condition onto a single, required link to its parent
 * reference-line display, merging in the older dashboard-item link, and makes deleting a parent
 * delete its conditions. Up copies the old link's values first and then drops that column. Down
 * reverses only the schema changes; it does not bring back the data.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250520124611_Add_NavigateFields")]
    public partial class Add_NavigateFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // For example, a row with ReferenceLineConditionalDisplayId null and
            // DashboardItemConditionalDisplayId 7 ends up with ReferenceLineConditionalDisplayId
            // 7. This must run before the DropColumn below, which erases those values.
            migrationBuilder.Sql(
            @"update ""ReferenceLineConditionalDisplayConditions""
set ""ReferenceLineConditionalDisplayId"" = ""DashboardItemConditionalDisplayId""
where ""ReferenceLineConditionalDisplayId"" is null;");
            // The key on ReferenceLineConditionalDisplayId is removed here while the column is
            // changed, then added again under the same name.
            migrationBuilder.DropForeignKey(
                name: "FK_ReferenceLineConditionalDisplayConditions_ReferenceLineCond~",
                table: "ReferenceLineConditionalDisplayConditions");

            // After this, each row's parent is held only in ReferenceLineConditionalDisplayId.
            migrationBuilder.DropColumn(
            name: "DashboardItemConditionalDisplayId",
            table: "ReferenceLineConditionalDisplayConditions"
            );


            // Makes the link required; defaultValue 0 is the default declared for the now
            // non-nullable column.
            migrationBuilder.AlterColumn<int>(
                            name: "ReferenceLineConditionalDisplayId",
                            table: "ReferenceLineConditionalDisplayConditions",
                            type: "integer",
                            nullable: false,
                            defaultValue: 0,
                            oldClrType: typeof(int),
                            oldType: "integer",
                            oldNullable: true);

            // With cascade, deleting a ReferenceLineConditionalDisplays row also deletes its
            // conditions.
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
            // Dropped first so the column can be made nullable again.
            migrationBuilder.DropForeignKey(
                name: "FK_ReferenceLineConditionalDisplayConditions_ReferenceLineCond~",
                table: "ReferenceLineConditionalDisplayConditions");

            migrationBuilder.AlterColumn<int>(
                name: "ReferenceLineConditionalDisplayId",
                table: "ReferenceLineConditionalDisplayConditions",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            // Every existing row gets 0 here, because the ids dropped by Up are not copied back.
            migrationBuilder.AddColumn<int>(
            name: "DashboardItemConditionalDisplayId",
            table: "ReferenceLineConditionalDisplayConditions",
            type: "integer",
            nullable: false,
            defaultValue: 0);


            // No onDelete is passed, so the cascade rule added by Up is not set here.
            migrationBuilder.AddForeignKey(
                name: "FK_ReferenceLineConditionalDisplayConditions_ReferenceLineCond~",
                table: "ReferenceLineConditionalDisplayConditions",
                column: "ReferenceLineConditionalDisplayId",
                principalTable: "ReferenceLineConditionalDisplays",
                principalColumn: "Id");
        }
    }
}
