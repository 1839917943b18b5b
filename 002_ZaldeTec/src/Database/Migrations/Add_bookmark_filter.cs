/*
 * Defines an Entity Framework Core migration that creates a link table joining dimension filters
 * to filter bookmarks, then runs a SQL script read from disk. Up creates the table with its two
 * foreign keys, indexes both key columns and executes the script last. Down removes the table
 * again.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using System;
using System.IO;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTecDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20250120121119_Add_bookmark_filter")]
    public partial class Add_bookmark_filter : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row pairs one filter with one bookmark. No unique constraint covers the pair,
            // so the same pair can be stored more than once.
            migrationBuilder.CreateTable(
                name: "FilterBookmarkLinks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    FilterId = table.Column<int>(type: "integer", nullable: false),
                    FilterBookmarkId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FilterBookmarkLinks", x => x.Id);
                    // Cascade means deleting a dimension filter also deletes its link rows.
                    table.ForeignKey(
                        name: "FK_FilterBookmarkLinks_DimensionFilters_FilterId",
                        column: x => x.FilterId,
                        principalTable: "DimensionFilters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a filter bookmark likewise deletes the link rows that point to it.
                    table.ForeignKey(
                        name: "FK_FilterBookmarkLinks_FilterBookmarks_FilterBookmarkId",
                        column: x => x.FilterBookmarkId,
                        principalTable: "FilterBookmarks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These indexes on each foreign key column speed lookups from either side and the
            // cascade deletes.
            migrationBuilder.CreateIndex(
                name: "IX_FilterBookmarkLinks_FilterBookmarkId",
                table: "FilterBookmarkLinks",
                column: "FilterBookmarkId");

            migrationBuilder.CreateIndex(
                name: "IX_FilterBookmarkLinks_FilterId",
                table: "FilterBookmarkLinks",
                column: "FilterId");
            
            // Apply sql scripts 
            string path = Path.Combine(AppContext.BaseDirectory, $"Migrations/Sql/DataConfigs/add_bookmark_filter.sql");
            // The path is resolved under AppContext.BaseDirectory, so the .sql file must be
            // present in the build output. If it is missing, File.ReadAllText throws and the
            // migration fails. The script runs only after the table and indexes exist.
            migrationBuilder.Sql(File.ReadAllText(path));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the table is dropped. Its indexes and keys go with it, but nothing here
            // reverses what the SQL script did.
            migrationBuilder.DropTable(
                name: "FilterBookmarkLinks");
        }
    }
}
