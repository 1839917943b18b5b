using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// The visibility of a filter bookmark (FilterBookmark.Type: 0 shared, 1 personal) and its
    /// creation time, which the bookmark list shows.
    /// </summary>
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20261214000013_AddFilterBookmarkTypeAndDateCreated")]
    public partial class AddFilterBookmarkTypeAndDateCreated : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(name: "Type", table: "FilterBookmarks", type: "integer", nullable: false, defaultValue: 0);
            migrationBuilder.AddColumn<DateTime>(name: "DateCreated", table: "FilterBookmarks", type: "timestamp with time zone", nullable: false, defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "DateCreated", table: "FilterBookmarks");
            migrationBuilder.DropColumn(name: "Type", table: "FilterBookmarks");
        }
    }
}
