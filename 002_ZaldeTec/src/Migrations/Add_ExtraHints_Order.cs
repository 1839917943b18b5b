/*
 * Adds an integer "Order" column to DashboardItemExtraHints and fills it from each hint's position
 * in its dashboard item's extra_hints current_keys JSON array; Down removes the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251218102608_Add_ExtraHints_Order")]
    public partial class Add_ExtraHints_Order : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with default 0, so hints whose item has no current_keys,
            // or whose Key is absent from that array, keep 0.
            migrationBuilder.AddColumn<int>(
                name: "Order",
                table: "DashboardItemExtraHints",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // WITH ORDINALITY numbers the array elements from 1, so keys ["a","b"] give hint "b"
            // the Order 1.
            migrationBuilder.Sql(
                """
            UPDATE "DashboardItemExtraHints" AS DIEH
            SET "Order" = k.ord - 1 -- Чтобы с 0 счёт. Так привычнее
            FROM public."DashboardItemFields" dif
                     JOIN public."DashboardItems" di
                          ON dif."DashboardItemId" = di."Id"
                     CROSS JOIN LATERAL
                jsonb_array_elements_text(
                    di."DataConfigsAdditionalTyped" -> 'extra_hints' -> 'current_keys'
                ) WITH ORDINALITY AS k(key, ord)
            WHERE
              DIEH."DashboardItemFieldId" = dif."Id"
              AND di."DataConfigsAdditionalTyped" -> 'extra_hints' -> 'current_keys' IS NOT NULL
              AND k.key = DIEH."Key";
            """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the backfilled order values.
            migrationBuilder.DropColumn(
                name: "Order",
                table: "DashboardItemExtraHints");
        }
    }
}
