using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Migrations
{
    /// <summary>
    /// Data migration to fix histogram and graph configs that have "data" and "config" keys
    /// instead of "match" and "setting"
    /// </summary>
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260217095644_FixHistogramGraphConfigKeys")]
    public partial class FixHistogramGraphConfigKeys : Migration
    {
        /// <summary>
        /// Each UPDATE rebuilds "config" from scratch with jsonb_build_object, so any top-level
        /// keys other than "data" and "config" are dropped. Only rows holding both keys are
        /// rewritten; a row with just one of them keeps its old shape. Running this again changes
        /// nothing, because rewritten rows no longer carry "data" or "config".
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Fix Histogram configs with "data" and "config" keys
            migrationBuilder.Sql(@"
                UPDATE ""zModelTemplate""
                SET ""config"" = jsonb_build_object(
                    'match', ""config""->'data',
                    'setting', ""config""->'config'
                )
                WHERE ""type"" = 2
                  AND (""config"" IS NOT NULL)
                  AND (""config""::jsonb ? 'data')
                  AND (""config""::jsonb ? 'config');
            ");

            // Fix Graph configs with "data" and "config" keys
            migrationBuilder.Sql(@"
                UPDATE ""zModelTemplate""
                SET ""config"" = jsonb_build_object(
                    'match', ""config""->'data',
                    'setting', ""config""->'config'
                )
                WHERE ""type"" = 33
                  AND (""config"" IS NOT NULL)
                  AND (""config""::jsonb ? 'data')
                  AND (""config""::jsonb ? 'config');
            ");
        }

        /// <summary>
        /// Mirrors Up and also rebuilds the whole object, so any keys besides "match" and "setting"
        /// are lost. Rows lacking either key stay unchanged.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Revert Histogram configs back to "data" and "config" keys
            migrationBuilder.Sql(@"
                UPDATE ""zModelTemplate""
                SET ""config"" = jsonb_build_object(
                    'data', ""config""->'match',
                    'config', ""config""->'setting'
                )
                WHERE ""type"" = 2
                  AND (""config"" IS NOT NULL)
                  AND (""config""::jsonb ? 'match')
                  AND (""config""::jsonb ? 'setting');
            ");

            // Revert Graph configs back to "data" and "config" keys
            migrationBuilder.Sql(@"
                UPDATE ""zModelTemplate""
                SET ""config"" = jsonb_build_object(
                    'data', ""config""->'match',
                    'config', ""config""->'setting'
                )
                WHERE ""type"" = 33
                  AND (""config"" IS NOT NULL)
                  AND (""config""::jsonb ? 'match')
                  AND (""config""::jsonb ? 'setting');
            ");
        }
    }
}
