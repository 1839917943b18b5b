/*
 * Rewrites JSON stored in the FlatGraphConfigs column of DashboardItems as an EF Core migration,
 * changing each top-level value that is exactly the string "datetime" into "date" inside the
 * object held under one fixed key. Up runs a single raw SQL statement, and Down changes nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260430094815_ReplaceDateTimeWithDateInFlatgraphConfig")]
    public partial class ReplaceDateTimeWithDateInFlatGraphConfig : Migration
    {
        /// <summary>
        /// Only exact top-level string matches change, so {"k":{"a":"datetime","b":"x"}} becomes
        /// {"k":{"a":"date","b":"x"}}, while nested objects and values such as "DateTime" stay as
        /// they are.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The WHERE guards drop rows that are null, not objects, empty, lack the key, or hold
            // a non-object under it, because jsonb_each fails on non-objects. The EXISTS check
            // keeps jsonb_object_agg from ever seeing zero entries and returning NULL. jsonb_set
            // then replaces only that key and keeps the column's other keys.
            migrationBuilder.Sql(@"
                -- замена всех ""datetime"" на ""date"" внутри Граф конфигов
                WITH
                    items_with_updates AS (
                        SELECT
                            ""Id"",
                                            -- Пересобираем объект, заменяя все ""datetime"" на ""date""
                            (
                                SELECT jsonb_object_agg(
                                               key,
                                               CASE
                                                   WHEN value = '""datetime""'::jsonb THEN '""date""'::jsonb
                                                   ELSE value
                                                   END
                                       )
                                FROM jsonb_each(""FlatGraphConfigs"" -> 'ccd754a411707639b1ade5df')
                            ) AS updated_object
                        FROM ""DashboardItems""
                        WHERE ""FlatGraphConfigs"" IS NOT NULL
                          AND jsonb_typeof(""FlatGraphConfigs"") = 'object'
                          AND ""FlatGraphConfigs"" != '{}'::jsonb
                          AND ""FlatGraphConfigs"" ? 'ccd754a411707639b1ade5df'
                          AND jsonb_typeof(""FlatGraphConfigs"" -> 'ccd754a411707639b1ade5df') = 'object'
                        -- Обновляем только если есть хотя бы один ""datetime""
                          AND EXISTS (
                            SELECT 1
                            FROM jsonb_each(""FlatGraphConfigs"" -> 'ccd754a411707639b1ade5df')
                            WHERE value = '""datetime""'::jsonb
                            )
                    )
                UPDATE ""DashboardItems"" di
                SET ""FlatGraphConfigs"" = jsonb_set(
                    di.""FlatGraphConfigs"",
                    ARRAY['ccd754a411707639b1ade5df'],
                    iwu.updated_object
                    )
                    FROM items_with_updates iwu
                    WHERE di.""Id"" = iwu.""Id""
            ");
        }

        /// <summary>
        /// Rolling back this migration leaves the rewritten "date" values in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // ничего не делаем
        }
    }
}
