/*
 * EF Core migration that renames the FilterBookmarks column IsHidden to IsAnalyticalNote when
 * applied, and renames it back when reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250122082753_Rename_IsHidden_Bookmark_to_IsAnalyticalNote")]
    public partial class Rename_IsHidden_Bookmark_to_IsAnalyticalNote : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renaming rather than dropping and adding the column keeps each row's stored flag
            // value under the new name.
            migrationBuilder.RenameColumn(
                name: "IsHidden",
                table: "FilterBookmarks",
                newName: "IsAnalyticalNote");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Mirrors Up exactly, so reverting leaves the table as it was before this migration
            // ran.
            migrationBuilder.RenameColumn(
                name: "IsAnalyticalNote",
                table: "FilterBookmarks",
                newName: "IsHidden");
        }
    }
}
