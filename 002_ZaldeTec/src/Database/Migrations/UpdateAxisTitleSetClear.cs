/*
 * EF Core migration that backfills an empty string into a flat graph config key for each enabled
 * axis title lacking a text value. Up runs one PostgreSQL update on DashboardItems rows with
 * GraphType 3 or 4. Down is empty, so rolling back leaves the added keys in place.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable
namespace ZaldeTec.Database.Migrations;

/// <inheritdoc />
[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20260409130252_UpdateAxisTitleSetClear")]
public partial class UpdateAxisTitleSetClear : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each CASE yields either a one-key object or an empty object. Merging with || therefore
        // adds only the qualifying keys. Skipping keys already in FlatGraphConfigs keeps existing
        // values and makes reruns harmless. The object-type checks keep || merging keys rather
        // than building arrays. The false argument keeps the statement inside the migration
        // transaction.
        migrationBuilder.Sql(@"
                UPDATE ""DashboardItems""
                SET ""FlatGraphConfigs"" = ""FlatGraphConfigs"" ||
                  CASE
                    WHEN (""GraphConfigsTyped"" -> 'axis_x' -> 'common' -> 'title' -> 'enabled') = 'true'::jsonb
                         AND NOT (""GraphConfigsTyped"" -> 'axis_x' -> 'common' -> 'title' ? 'title')
                         AND NOT (""FlatGraphConfigs"" ? 'ba31facf8fe7d178dcb86ea7')
                    THEN '{""ba31facf8fe7d178dcb86ea7"": """"}'::jsonb
                    ELSE '{}'::jsonb
                  END ||
                  CASE
                    WHEN (""GraphConfigsTyped"" -> 'axis_y' -> 'common' -> 'title' -> 'enabled') = 'true'::jsonb
                         AND NOT (""GraphConfigsTyped"" -> 'axis_y' -> 'common' -> 'title' ? 'title')
                         AND NOT (""FlatGraphConfigs"" ? 'a3a50ef06b7ce68852cd0839')
                    THEN '{""a3a50ef06b7ce68852cd0839"": """"}'::jsonb
                    ELSE '{}'::jsonb
                  END
                WHERE
                  ""GraphType"" IN (3, 4) --Столбчатая диаграмма и вертикальная столбчатая диаграмма
                  AND ""GraphConfigsTyped"" IS NOT NULL
                  AND jsonb_typeof(""GraphConfigsTyped"") = 'object'
                  AND ""FlatGraphConfigs"" IS NOT NULL
                  AND jsonb_typeof(""FlatGraphConfigs"") = 'object';
            ", false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
