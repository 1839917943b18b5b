/*
 * Migration that renumbers the Order column of DashboardItemFields within each DashboardItemId and
 * Type group, then enforces that numbering with a unique index; Down removes only the index.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250708140124_AddOrderIndex")]
    public partial class AddOrderIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows in each group are numbered from 0 in Id order; for example, Ids 5, 9 and 12 get
            // Order 0, 1 and 2. This must run before the index is created, because duplicate Order
            // values would make the unique index fail.
            migrationBuilder.Sql(@"
            WITH ranked AS (
                SELECT
                    ""Id"",
                    ROW_NUMBER() OVER (
                        PARTITION BY ""DashboardItemId"", ""Type""
                        ORDER BY ""Id""
                    ) - 1 AS rn
                FROM ""DashboardItemFields""
            )
            UPDATE ""DashboardItemFields"" f
            SET ""Order"" = ranked.rn
            FROM ranked
            WHERE f.""Id"" = ranked.""Id"";
            ");

            // DashboardItemId leads the key, so the index can also serve lookups by item alone.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemFields_DashboardItemId_Order_Type",
                table: "DashboardItemFields",
                columns: new[] {"DashboardItemId", "Order", "Type"},
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The Order values that Up rewrote are left as they are.
            migrationBuilder.DropIndex(
                name: "IX_DashboardItemFields_DashboardItemId_Order_Type",
                table: "DashboardItemFields");
        }
    }
}
