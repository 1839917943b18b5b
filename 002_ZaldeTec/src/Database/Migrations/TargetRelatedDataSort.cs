/*
 * Adds two columns to DashboardItemSorts, a required boolean defaulting to false and a nullable
 * integer that points at DashboardItemFields by Id through an index and a foreign key, and then
 * runs an SQL script read from disk against the new schema. Down removes the key, the index and
 * both columns, in that order.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;

using Microsoft.EntityFrameworkCore.Migrations;


namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250514102409_TargetRelatedDataSort")]
    public partial class TargetRelatedDataSort : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // New columns
            migrationBuilder.AddColumn<bool>(
                name: "IsTargetRelated",
                table: "DashboardItemSorts",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing rows get null here and still satisfy the foreign key added
            // below.
            migrationBuilder.AddColumn<int>(
                name: "TargetFieldId",
                table: "DashboardItemSorts",
                type: "integer",
                nullable: true);

            // New index
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemSorts_TargetFieldId",
                table: "DashboardItemSorts",
                column: "TargetFieldId");

            // New foreign key
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts",
                column: "TargetFieldId",
                principalTable: "DashboardItemFields",
                principalColumn: "Id");

            // Data migration
            string path = System.IO.Path.Combine(AppContext.BaseDirectory,
                    "Migrations/Sql/DataConfigs/migrate_flat_data_sort.sql");
            // The script is read when the migration runs, relative to the app's base directory, so
            // the .sql file must ship with the build or ReadAllText throws and the migration
            // fails; it runs last so it can use the new columns and key.
            migrationBuilder.Sql(System.IO.File.ReadAllText(path), suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because it depends on TargetFieldId, which is dropped
            // below.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemSorts_DashboardItemFields_TargetFieldId",
                table: "DashboardItemSorts");

            migrationBuilder.DropIndex(
                name: "IX_DashboardItemSorts_TargetFieldId",
                table: "DashboardItemSorts");

            // Dropping the columns discards their values, and nothing here undoes the rows the SQL
            // script changed in Up.
            migrationBuilder.DropColumn(
                name: "IsTargetRelated",
                table: "DashboardItemSorts");

            migrationBuilder.DropColumn(
                name: "TargetFieldId",
                table: "DashboardItemSorts");
        }
    }
}
