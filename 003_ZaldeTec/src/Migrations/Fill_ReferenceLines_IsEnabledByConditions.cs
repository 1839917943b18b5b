/*
 * Copies each reference line's conditional-display flag from the JSON stored on its dashboard item
 * into the ReferenceLines column. Down is empty, so rolling back leaves the copied values in
 * place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251211162152_Fill_ReferenceLines_IsEnabledByConditions")]
    public partial class Fill_ReferenceLines_IsEnabledByConditions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // jsonb_each turns each non-empty referenceLines object into one row per entry,
            // matched to a ReferenceLines row by item id, Axis and SortOrder. An entry with Axis
            // "y", SortOrder 2 and no flag sets false on that row; rows without a matching entry
            // stay unchanged.
            migrationBuilder.Sql("""
UPDATE "ReferenceLines" rl
SET "IsConditionalDisplayEnabled" =
        COALESCE(
            (ref.value ->> 'IsConditionalShowingEnabled')::boolean,
            false
        )
FROM (
    SELECT
        di."Id" AS dashboard_item_id,
        ref_line.key,
        (ref_line.value ->> 'Axis') AS axis,
        (ref_line.value ->> 'SortOrder')::int AS sort_order,
        ref_line.value
    FROM "DashboardItems" di,
         LATERAL jsonb_each(di."DataConfigsAdditionalTyped" -> 'referenceLines') AS ref_line
    WHERE di."DataConfigsAdditionalTyped" -> 'referenceLines' IS NOT NULL
          AND di."DataConfigsAdditionalTyped" -> 'referenceLines' != '{}'::jsonb
) AS ref
WHERE rl."DashboardItemId" = ref.dashboard_item_id
  AND rl."Axis" = ref.axis
  AND rl."SortOrder" = ref.sort_order;
""", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
