/*
 * Backfills the IsConditionalDisplayEnabled column of existing ReferenceLines rows from the
 * referenceLines JSON stored on their dashboard items. Up runs a single PostgreSQL update, and
 * Down is empty, so a rollback leaves the copied values in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251211162152_Fill_ReferenceLines_IsEnabledByConditions")]
    public partial class Fill_ReferenceLines_IsEnabledByConditions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // jsonb_each turns each item's referenceLines object into one row per entry, and each
            // entry is matched to a ReferenceLines row by item id, Axis and SortOrder. A missing
            // IsConditionalShowingEnabled key gives false. Rows with no matching entry keep their
            // value. The false argument keeps the statement inside the migration transaction.
            migrationBuilder.Sql(@"UPDATE ""ReferenceLines"" rl
SET ""IsConditionalDisplayEnabled"" =
        COALESCE(
            (ref.value ->> 'IsConditionalShowingEnabled')::boolean,
            false
        )
FROM (
    SELECT
        di.""Id"" AS dashboard_item_id,
        ref_line.key,
        (ref_line.value ->> 'Axis') AS axis,
        (ref_line.value ->> 'SortOrder')::int AS sort_order,
        ref_line.value
    FROM ""DashboardItems"" di,
         LATERAL jsonb_each(di.""DataConfigsAdditionalTyped"" -> 'referenceLines') AS ref_line
    WHERE di.""DataConfigsAdditionalTyped"" -> 'referenceLines' IS NOT NULL
          AND di.""DataConfigsAdditionalTyped"" -> 'referenceLines' != '{}'::jsonb
) AS ref
WHERE rl.""DashboardItemId"" = ref.dashboard_item_id
  AND rl.""Axis"" = ref.axis
  AND rl.""SortOrder"" = ref.sort_order;",
                false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
