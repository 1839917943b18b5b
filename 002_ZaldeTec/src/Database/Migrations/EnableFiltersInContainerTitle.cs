/*
 * Sets one fixed key to JSON true in FlatGraphConfigs for dashboard items of graph type 11 that
 * have a parent, using raw PostgreSQL.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260415150843_EnableFiltersInContainerTitle")]
    public class EnableFiltersInContainerTitle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // jsonb_set with its last argument true adds the key or overwrites it. COALESCE turns
            // a NULL column into an empty object first. Rows whose value is not a JSON object,
            // such as an array, are skipped. Passing false keeps the statement inside the
            // migration transaction.
            migrationBuilder.Sql(@"
            UPDATE ""DashboardItems""
            SET ""FlatGraphConfigs"" = jsonb_set(
                COALESCE(""FlatGraphConfigs"", '{}'),
                '{66f0fc23f4aaaf66640d7f14}',
                'true'::jsonb,
                true
            )
            WHERE
                ""GraphType"" = 11
                AND ""ParentItemId"" IS NOT NULL
                AND (
                    ""FlatGraphConfigs"" IS NULL
                    OR jsonb_typeof(COALESCE(""FlatGraphConfigs"", '{}')) = 'object'
                );
            ", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
