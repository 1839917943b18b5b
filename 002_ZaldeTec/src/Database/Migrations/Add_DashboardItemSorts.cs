/*
 * An Entity Framework Core migration for PostgreSQL that adds a required IsSystem flag to
 * DashboardItemFields and creates a DashboardItemSorts table linking a sort order to a field. It
 * then runs a SQL script read from disk. Down drops the new table and column.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20240918160823_Add_DashboardItemSorts")]
    public partial class Add_DashboardItemSorts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false gives existing rows a value, which the non-nullable column
            // needs.
            migrationBuilder.AddColumn<bool>(
                name: "IsSystem",
                table: "DashboardItemFields",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The database generates Id values by default, but an insert can still supply one
            // explicitly.
            migrationBuilder.CreateTable(
                name: "DashboardItemSorts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    DashboardItemFieldId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardItemSorts", x => x.Id);
                    // With cascade, deleting a DashboardItemFields row also deletes its sort rows.
                    table.ForeignKey(
                        name: "FK_DashboardItemSorts_DashboardItemFields_DashboardItemFieldId",
                        column: x => x.DashboardItemFieldId,
                        principalTable: "DashboardItemFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemSorts_DashboardItemFieldId",
                table: "DashboardItemSorts",
                column: "DashboardItemFieldId");

            // The path is relative to the application's base directory, so the script must be
            // copied to the build output; ReadAllText throws if it is absent, aborting the
            // migration.
            string sqlPath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_dashboard_item_sort.sql");

            // This comes last so the script can use the new table and column.
            migrationBuilder.Sql(File.ReadAllText(sqlPath));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its foreign key and index.
            migrationBuilder.DropTable(
                name: "DashboardItemSorts");

            migrationBuilder.DropColumn(
                name: "IsSystem",
                table: "DashboardItemFields");
        }
    }
}
