/*
 * Adds a required integer Order column to DashboardItemExtraHints and fills it from the position
 * of each hint's key in its dashboard item's JSON current_keys list; Down drops the column again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251218102608_Add_ExtraHints_Order")]
public partial class Add_ExtraHints_Order : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows start at 0, so hints whose key is absent from current_keys, or whose item
        // has no such list, keep Order 0.
        migrationBuilder.AddColumn<int>(
            name: "Order",
            table: "DashboardItemExtraHints",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // Rows are matched through field to item, then by key; for current_keys ["a","b"], hint
        // "b" gets ordinality 2, so Order 1.
        migrationBuilder.Sql(@"
            UPDATE ""DashboardItemExtraHints"" AS DIEH
            SET ""Order"" = k.ord - 1 -- Чтобы с 0 счёт. Так привычнее
            FROM public.""DashboardItemFields"" dif
                     JOIN public.""DashboardItems"" di
                          ON dif.""DashboardItemId"" = di.""Id""
                     CROSS JOIN LATERAL
                jsonb_array_elements_text(
                    di.""DataConfigsAdditionalTyped"" -> 'extra_hints' -> 'current_keys'
                ) WITH ORDINALITY AS k(key, ord)
            WHERE
              DIEH.""DashboardItemFieldId"" = dif.""Id""
              AND di.""DataConfigsAdditionalTyped"" -> 'extra_hints' -> 'current_keys' IS NOT NULL
              AND k.key = DIEH.""Key"";
            ");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards all stored order values.
        migrationBuilder.DropColumn(
            name: "Order",
            table: "DashboardItemExtraHints");
    }
}
