/*
 * Schema migration that removes duplicate sort rows for dashboard items of the four listed graph
 * types, keeping one per item; Down is empty, so rolling back does not restore deleted rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20260214130201_DeleteDuplicateCommonSorting")]
public partial class DeleteDuplicateCommonSorting : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rows are numbered per dashboard item, not per field, by sort Id descending, so only the
        // highest Id survives across all that item's fields: sorts 5, 9 and 12 leave 12. Sorts
        // with a TargetFieldId or with IsTargetRelated false are never touched.
        migrationBuilder.Sql(@"
                WITH ranked_sorts AS (
                    SELECT s.""Id"",
                           ROW_NUMBER() OVER (PARTITION BY f.""DashboardItemId"" ORDER BY s.""Id"" DESC) AS rn
                    FROM ""DashboardItemFields"" f
                             JOIN public.""DashboardItemSorts"" s ON f.""Id"" = s.""DashboardItemFieldId""
                             JOIN ""DashboardItems"" i ON f.""DashboardItemId"" = i.""Id""
                    WHERE i.""GraphType"" IN (
                                            6, --Таблица
                                            7, --Сводная
                                            8, --Карточка
                                            30 --Тепловая
                                           )
                      AND s.""IsTargetRelated"" = true
                      AND s.""TargetFieldId"" IS NULL
                )
                DELETE FROM public.""DashboardItemSorts""
                WHERE ""Id"" IN (SELECT ""Id"" FROM ranked_sorts WHERE rn > 1);
            ");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
