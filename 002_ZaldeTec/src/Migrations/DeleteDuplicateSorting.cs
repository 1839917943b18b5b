/*
 * Deletes duplicate dashboard item sort rows from the database, keeping one sort per dashboard
 * item, target-related flag and target field. Down does nothing, so rolling back never restores
 * the deleted rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations;

/// <inheritdoc />
[DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20260212100105_DeleteDuplicateSorting")]
public partial class DeleteDuplicateSorting : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rows are grouped by the owning field's dashboard item rather than by the field itself,
        // so duplicates on different fields of one item collapse together. Sorts with a null
        // TargetFieldId are never deleted. Example: sorts with Ids 4, 7 and 9 share a group; 9
        // gets rn 1 and stays, while 4 and 7 are deleted.
        migrationBuilder.Sql(@"
                -- Найдем сортировки с дубликатами TargetFieldId
                WITH duplicates_to_delete AS (
                    SELECT
                        S.""Id"" as sort_id,
                        F.""Id"" as field_id,
                        ROW_NUMBER() OVER (
                            PARTITION BY F.""DashboardItemId"", S.""IsTargetRelated"", S.""TargetFieldId""
                            ORDER BY S.""Id"" DESC
                            ) as rn
                    FROM ""DashboardItemFields"" F
                             JOIN ""DashboardItemSorts"" S ON F.""Id"" = S.""DashboardItemFieldId""
                    WHERE S.""TargetFieldId"" IS NOT NULL
                )

                DELETE FROM ""DashboardItemSorts""
                WHERE ""Id"" IN (
                    SELECT sort_id
                    FROM duplicates_to_delete
                    WHERE rn > 1
                );
            ");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {

    }
}
