/*
 * Runs an EF Core migration that rewrites JSON in the PostgreSQL DashboardItems table. For rows
 * whose GraphType is 26, it prefixes every key of the object nested under a fixed key in
 * FlatGraphConfigs with "flat:". Keys that already start with "flat:" are kept, so running it
 * again changes nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251108093012_UpdateColorsGraphConfigs")]
    // ReSharper disable once IdentifierTypo
    public partial class UpdateColorsGraphConfigs : Migration
    {
        /// <summary>
        /// Up issues a single raw SQL statement. jsonb_set replaces only the nested object and
        /// leaves the rest of the column untouched.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // jsonb_each splits the object into rows, and jsonb_object_agg rebuilds it, turning
            // {"color":1} into {"flat:color":1}. An empty object yields NULL, which COALESCE turns
            // into {}.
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

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
