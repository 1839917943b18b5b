using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// The application's publication status (Application.Status) and the kind of a filter bookmark
    /// (FilterBookmark.Type); existing rows take 0 (ApplicationStatusEnum.None,
    /// FilterBookmarkType.DashboardBookmark).
    /// </summary>
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20261214000002_AddApplicationStatusAndFilterBookmarkType")]
    public partial class AddApplicationStatusAndFilterBookmarkType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(name: "Status", table: "Applications", type: "integer", nullable: false, defaultValue: 0);
            migrationBuilder.AddColumn<int>(name: "Type", table: "FilterBookmarks", type: "integer", nullable: false, defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "Type", table: "FilterBookmarks");
            migrationBuilder.DropColumn(name: "Status", table: "Applications");
        }
    }
}
