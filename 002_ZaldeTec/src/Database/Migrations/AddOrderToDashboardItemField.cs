/*
 * Adds a required numeric "order" column to DashboardItems and drops it again on rollback, so Down
 * exactly reverses Up.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250626160641_AddOrderToDashboardItemField")]
    public partial class AddOrderToDashboardItemField : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows already in the table get order 0, since a non-nullable column needs a value for
            // them.
            migrationBuilder.AddColumn<decimal>(
                name: "order",
                table: "DashboardItems",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored order value.
            migrationBuilder.DropColumn(
                name: "order",
                table: "DashboardItems");
        }
    }
}
