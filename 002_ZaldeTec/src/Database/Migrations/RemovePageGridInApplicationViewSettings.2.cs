/*
 * EF Core migration that drops the PageGrid column from ApplicationViewSettings on upgrade, while
 * Down re-adds it so the schema can be rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250324135733_RemovePageGridInApplicationViewSettings")]
    public partial class RemovePageGridInApplicationViewSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Any values stored in PageGrid are lost here; Down recreates only the column.
            migrationBuilder.DropColumn(
                name: "PageGrid",
                table: "ApplicationViewSettings");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing rows can accept the restored column, each getting null.
            migrationBuilder.AddColumn<string>(
                name: "PageGrid",
                table: "ApplicationViewSettings",
                type: "jsonb",
                nullable: true);
        }
    }
}
