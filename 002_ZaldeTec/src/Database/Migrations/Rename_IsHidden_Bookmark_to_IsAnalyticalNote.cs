/*
 * Entity Framework Core migration that renames a column of the FilterBookmarks table in place and
 * restores the old name on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250122082753_Rename_IsHidden_Bookmark_to_IsAnalyticalNote")]
    public partial class Rename_IsHidden_Bookmark_to_IsAnalyticalNote : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renaming rather than dropping and re-adding the column keeps the values already
            // stored in it.
            migrationBuilder.RenameColumn(
                name: "IsHidden",
                table: "FilterBookmarks",
                newName: "IsAnalyticalNote");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Mirrors Up exactly, so rolling back leaves the table's schema as it was before.
            migrationBuilder.RenameColumn(
                name: "IsAnalyticalNote",
                table: "FilterBookmarks",
                newName: "IsHidden");
        }
    }
}
