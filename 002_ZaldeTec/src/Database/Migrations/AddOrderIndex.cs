/*
 * Renumbers the Order of each DashboardItemFields row within its DashboardItemId and Type group,
 * then adds a unique index on those three columns. Down drops only the index, so the renumbered
 * Order values stay.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250708140124_AddOrderIndex")]
    /// <inheritdoc />
    public partial class AddOrderIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
           // This must run before the index is created, because duplicate Order values in a group
           // would make the unique index fail. Example: fields with Ids 5, 9 and 12 in one item
           // and Type get Order 0, 1 and 2.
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

            // After the renumbering, no two rows in a group share an Order, so this index can be
            // built.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardItemFields_DashboardItemId_Order_Type",
                table: "DashboardItemFields",
                columns: ["DashboardItemId", "Order", "Type"],
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_DashboardItemFields_DashboardItemId_Order_Type",
                table: "DashboardItemFields");
        }
    }
}
