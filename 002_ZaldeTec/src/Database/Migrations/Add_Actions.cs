/*
 * An EF Core migration that reshapes the DashboardItemAction table. Up makes both view-settings
 * columns nullable, adds a nullable DashboardId reference to Dashboards, and rewrites the
 * action-type check so that type 1 needs DashboardId instead of DashboardItemId. It also requires
 * at least one view-settings column to be set, adds a unique index across the action columns, then
 * runs a bundled SQL script. Down empties the table before restoring non-null columns, the
 * DashboardItemId-based check and cascading keys, so every action row is lost on rollback.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250409112242_Add_Actions")]
    public partial class Add_Actions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys are dropped here and recreated near the end of Up with NoAction
            // instead of the Cascade rule that Down restores.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_DashboardItems_DashboardItemId",
                table: "DashboardItemAction");

            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction");

            // The old constraint is dropped first so its replacement can reuse the same name.
            migrationBuilder.DropCheckConstraint(
                name: "CHK_DashboardItemActions",
                table: "DashboardItemAction");

            migrationBuilder.AlterColumn<int>(
                name: "DashboardItemImageViewSettingsId",
                table: "DashboardItemAction",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            // Clears any column default, so an insert that omits this column stores NULL, which
            // CHK_Graph_Check then judges.
            migrationBuilder.Sql(@"ALTER TABLE ""DashboardItemAction"" ALTER COLUMN ""DashboardItemImageViewSettingsId"" SET DEFAULT NULL;");

            migrationBuilder.AlterColumn<int>(
                name: "DashboardItemButtonViewSettingsId",
                table: "DashboardItemAction",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            migrationBuilder.Sql(@"ALTER TABLE ""DashboardItemAction"" ALTER COLUMN ""DashboardItemButtonViewSettingsId"" SET DEFAULT NULL;");

            // Existing rows receive NULL in the new column.
            migrationBuilder.AddColumn<int>(
                name: "DashboardId",
                table: "DashboardItemAction",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemAction_DashboardId",
                table: "DashboardItemAction",
                column: "DashboardId");

            // For example, a type 0 row needs FilterBookmarkId set and DashboardId null, type 1
            // the reverse, and type 2 both null; any other type value matches no branch and is
            // rejected.
            migrationBuilder.AddCheckConstraint(
                name: "CHK_DashboardItemActions",
                table: "DashboardItemAction",
                sql: @"
                (""DashboardItemActionType"" = 0 AND ""FilterBookmarkId"" IS NOT NULL AND ""DashboardId"" IS NULL) OR
                (""DashboardItemActionType"" = 1 AND ""FilterBookmarkId"" IS NULL AND ""DashboardId"" IS NOT NULL) OR
                (""DashboardItemActionType"" = 2 AND ""FilterBookmarkId"" IS NULL AND ""DashboardId"" IS NULL)
            ");

            // A row must name a button or an image view setting, or both; a row with neither is
            // refused.
            migrationBuilder.AddCheckConstraint(
                name: "CHK_Graph_Check",
                table: "DashboardItemAction",
                sql: @" ""DashboardItemButtonViewSettingsId"" is not null OR  ""DashboardItemImageViewSettingsId"" is not null");

            // With NoAction, deleting a dashboard item, dashboard or bookmark still referenced by
            // an action fails instead of removing the action.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_DashboardItems_DashboardItemId",
                table: "DashboardItemAction",
                column: "DashboardItemId",
                principalTable: "DashboardItems",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_Dashboards_DashboardId",
                table: "DashboardItemAction",
                column: "DashboardId",
                principalTable: "Dashboards",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction",
                column: "FilterBookmarkId",
                principalTable: "FilterBookmarks",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            // NULLS NOT DISTINCT makes NULLs compare equal. For example, two type 2 rows with
            // ButtonViewSettingsId 5 and every other column null count as duplicates, whereas
            // plain NULL semantics would let both in.
            migrationBuilder.Sql("CREATE UNIQUE INDEX \"UI_DashboardItemAction\" ON \"DashboardItemAction\" (\"DashboardItemActionType\", \"DashboardItemButtonViewSettingsId\", \"DashboardItemImageViewSettingsId\", \"FilterBookmarkId\", \"DashboardId\") NULLS NOT DISTINCT;");

            // The path is resolved against the application's base directory, so the script must be
            // deployed beside the binaries; ReadAllText throws if it is absent, aborting the
            // migration.
            var sqlPath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_actions.sql");
            // Runs last, so any rows it writes must satisfy the new check constraints and unique
            // index.
            migrationBuilder.Sql(File.ReadAllText(sqlPath));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Created with raw SQL in Up, so it is removed the same way; IF EXISTS tolerates its
            // absence.
            migrationBuilder.Sql("DROP INDEX IF EXISTS \"UI_DashboardItemAction\";");
            // Emptying the table means the later NOT NULL changes and the restored check cannot
            // meet rows they would reject, such as rows with a null view-settings column.
            migrationBuilder.Sql("TRUNCATE TABLE \"DashboardItemAction\"");

            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_DashboardItems_DashboardItemId",
                table: "DashboardItemAction");

            // This key must go before the DashboardId column is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_Dashboards_DashboardId",
                table: "DashboardItemAction");

            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemAction_DashboardId",
                table: "DashboardItemAction");

            // This constraint references DashboardId, so it has to be dropped before that column.
            migrationBuilder.DropCheckConstraint(
                name: "CHK_DashboardItemActions",
                table: "DashboardItemAction");

            migrationBuilder.DropCheckConstraint(
                name: "CHK_Graph_Check",
                table: "DashboardItemAction");

            migrationBuilder.DropColumn(
                name: "DashboardId",
                table: "DashboardItemAction");

            // The default of 0 satisfies the new NOT NULL rule; the table is already empty at this
            // point.
            migrationBuilder.AlterColumn<int>(
                name: "DashboardItemImageViewSettingsId",
                table: "DashboardItemAction",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            migrationBuilder.AlterColumn<int>(
                name: "DashboardItemButtonViewSettingsId",
                table: "DashboardItemAction",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // The restored rule pairs type 1 with DashboardItemId rather than DashboardId.
            migrationBuilder.AddCheckConstraint(
                name: "CHK_DashboardItemActions",
                table: "DashboardItemAction",
                sql: @"
                (""DashboardItemActionType"" = 0 AND ""FilterBookmarkId"" IS NOT NULL AND ""DashboardItemId"" IS NULL) OR
                (""DashboardItemActionType"" = 1 AND ""FilterBookmarkId"" IS NULL AND ""DashboardItemId"" IS NOT NULL) OR
                (""DashboardItemActionType"" = 2 AND ""FilterBookmarkId"" IS NULL AND ""DashboardItemId"" IS NULL)
            ");

            // Cascade means deleting a dashboard item or bookmark also deletes the actions that
            // point to it.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_DashboardItems_DashboardItemId",
                table: "DashboardItemAction",
                column: "DashboardItemId",
                principalTable: "DashboardItems",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_FilterBookmarks_FilterBookmarkId",
                table: "DashboardItemAction",
                column: "FilterBookmarkId",
                principalTable: "FilterBookmarks",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
