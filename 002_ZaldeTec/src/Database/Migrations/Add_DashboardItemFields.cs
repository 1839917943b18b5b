/*
 * Reverts a schema migration by dropping four dashboard-related tables, which Entity Framework
 * Core runs when this migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class Add_DashboardItemFields : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drops run in the order listed, and each removes the table together with all its
            // rows, so rolling back loses that data.
            migrationBuilder.DropTable(
                name: "DashboardItemFields");

            migrationBuilder.DropTable(
                name: "ExpressionFieldReferences");

            migrationBuilder.DropTable(
                name: "DashboardItemDimensions");

            migrationBuilder.DropTable(
                name: "DashboardItemMeasures");
        }
    }
}
