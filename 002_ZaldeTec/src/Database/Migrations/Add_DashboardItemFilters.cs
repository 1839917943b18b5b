/*
 * Rolls back the schema migration by dropping four filter tables, and their data with them.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations;

public partial class Add_DashboardItemFilters : Migration
{
    /// <summary>
    /// Entity Framework Core runs Down when this migration is reverted; each DropTable call removes
    /// one whole table, in the order written.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "ApplicationFilters");

        migrationBuilder.DropTable(
            name: "DashboardItemFilters");

        migrationBuilder.DropTable(
            name: "DimensionFilterRelationships");

        migrationBuilder.DropTable(
            name: "DimensionFilters");
    }
}
