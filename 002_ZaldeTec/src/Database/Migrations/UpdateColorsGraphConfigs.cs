/*
 * EF Core migration that rewrites JSON data in the DashboardItems table. For rows with GraphType
 * 26, it adds the 'flat:' prefix to every key inside one nested object of the FlatGraphConfigs
 * jsonb column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251108093012_UpdateColorsGraphConfigs")]
    public partial class UpdateColorsGraphConfigs : Migration
    {
        /// <summary>
        /// jsonb_each splits the nested object into pairs, unprefixed keys gain 'flat:', and
        /// jsonb_object_agg rebuilds the object for jsonb_set to write back. Keys that already have
        /// the prefix are kept, so {"color":1,"flat:size":2} becomes {"flat:color":1,"flat:size":2}
        /// and a rerun changes nothing.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows whose key exists and holds an object are updated. An empty object makes
            // jsonb_object_agg return NULL, so COALESCE stores {} instead.
            migrationBuilder.Sql(@"
               UPDATE ""DashboardItems""
                SET ""FlatGraphConfigs"" = jsonb_set(
                    ""FlatGraphConfigs"",
                    '{011f9ea62e7a4731f1c658a5}',
                    COALESCE(
                        (
                            SELECT jsonb_object_agg(
                                CASE
                                    WHEN NOT current_key LIKE 'flat:%' THEN 'flat:' || current_key
                                    ELSE current_key
                                END,
                                current_value
                            )
                            FROM jsonb_each(CASE
                                                        WHEN jsonb_typeof(""FlatGraphConfigs"" -> '011f9ea62e7a4731f1c658a5') = 'object'
                                                        THEN (""FlatGraphConfigs"" -> '011f9ea62e7a4731f1c658a5')
                                                        ELSE '{}'::jsonb
                                                    END
                                     ) AS t(current_key, current_value)
                        ),
                        '{}'::jsonb  -- fallback на пустой объект
                    )
                )
                WHERE ""GraphType"" = 26
                  AND ""FlatGraphConfigs"" ? '011f9ea62e7a4731f1c658a5'
                  AND jsonb_typeof(""FlatGraphConfigs"" -> '011f9ea62e7a4731f1c658a5') = 'object';
        ");
        }

        /// <summary>
        /// Down makes no change, so reverting keeps the prefixed keys.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
