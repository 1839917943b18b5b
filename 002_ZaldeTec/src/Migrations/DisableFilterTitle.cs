/*
 * EF Core migration that, in one PostgreSQL UPDATE, turns off a flag in FlatGraphConfigs and
 * copies each selected dashboard item's Title into its data configs, for items of GraphType 11
 * that have exactly one data category. Down makes no changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260112165946_DisableFilterTitle")]
    public partial class DisableFilterTitle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Passing false keeps the statement inside the migration transaction. COALESCE turns a
            // NULL FlatGraphConfigs into an empty object, so the key is set to false whether or
            // not it existed. FlatDataConfigs is rebuilt entry by entry through jsonb_each and
            // jsonb_object_agg; an empty object aggregates to NULL. With Title 'Sales', each
            // entry's properties.title becomes "Sales", but jsonb_set only creates the last path
            // step, so entries without properties stay unchanged. Index 0 is the sole category the
            // WHERE admits. A NULL or empty Title leaves both data configs as they were, but the
            // flag is still set.
            migrationBuilder.Sql(@"
                UPDATE ""DashboardItems""
                SET
                  ""FlatGraphConfigs"" = jsonb_set(
                    COALESCE(""FlatGraphConfigs"", '{}'),
                    '{66f0fc23f4aaaf66640d7f14}', -- Отключить отображение заголовка
                    'false',
                    true
                  ),

                  ""FlatDataConfigs"" = (
                    SELECT jsonb_object_agg(
                      key,
                      CASE
                        WHEN ""DashboardItems"".""Title"" IS NOT NULL AND ""DashboardItems"".""Title"" != ''
                        THEN jsonb_set(
                          value,
                          '{properties, title}',
                          to_jsonb(""DashboardItems"".""Title""),
                          true
                        )
                        ELSE value
                      END
                    )
                    FROM jsonb_each(""FlatDataConfigs"")
                  ),

                  ""DataConfigsTyped"" =
                    CASE
                      WHEN ""DashboardItems"".""Title"" IS NOT NULL AND ""DashboardItems"".""Title"" != ''
                      THEN jsonb_set(
                        ""DataConfigsTyped"",
                        ARRAY['categories', 'data', '0', 'properties', 'title'],
                        to_jsonb(""DashboardItems"".""Title""),
                        true
                      )
                      ELSE ""DataConfigsTyped""
                    END
                WHERE ""GraphType"" = 11
                  AND ""FlatDataConfigs"" IS NOT NULL
                  AND ""DataConfigsTyped"" IS NOT NULL
                  AND jsonb_typeof(""FlatDataConfigs"") = 'object'
                  AND jsonb_typeof(""DataConfigsTyped""->'categories'->'data') = 'array'
                  AND jsonb_array_length(""DataConfigsTyped""->'categories'->'data') = 1
                  AND (
                    ""FlatGraphConfigs"" IS NULL
                    OR NOT ""FlatGraphConfigs"" ? 'a13c0bc60b5cadb5952f4ae0' --только для фильтров с типов список
                    OR (""FlatGraphConfigs""->>'a13c0bc60b5cadb5952f4ae0' = 'in')
                  );
            ", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
