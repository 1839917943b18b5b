/*
 * EF Core migration that drops the PageGrid column from the ApplicationViewSettings table on
 * upgrade and adds it back on rollback, where it is a nullable jsonb column mapped to the PageGrid
 * type.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.Models.GraphConfigs;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250324135733_RemovePageGridInApplicationViewSettings")]
    public partial class RemovePageGridInApplicationViewSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it, and Down cannot bring them
            // back.
            migrationBuilder.DropColumn(
                name: "PageGrid",
                table: "ApplicationViewSettings");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column comes back nullable, so existing rows stay valid with no value in it.
            migrationBuilder.AddColumn<PageGrid>(
                name: "PageGrid",
                table: "ApplicationViewSettings",
                type: "jsonb",
                nullable: true);
        }
    }
}
