/*
 * Migration that adds two default entries to the jsonb graph settings of dashboard items with
 * graph type 11, skipping rows that already hold both keys.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260205153400_UpdateFiltersFontAndSizeGraphConfig")]
    public partial class UpdateFiltersFontAndSizeGraphConfig : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COALESCE turns a NULL config into an empty object first, since NULL || jsonb stays
            // NULL. With ||, the right-hand value wins on a shared key, so a row missing only one
            // key also has the other set to its default. Because of the WHERE filter, a second run
            // changes nothing, and suppressTransaction: false keeps the statement inside the
            // migration transaction.
            migrationBuilder.Sql(
                """
                            UPDATE "DashboardItems"
                            SET "FlatGraphConfigs" =
                                    COALESCE("FlatGraphConfigs", '{}'::jsonb) ||
                                    '{"4d2fd33e6d2d3067ba37c103": 14}'::jsonb ||
                                    '{"9c414491a52a7db432ff6df1": "PT Root UI, sans-serif"}'::jsonb
                            WHERE
                                "GraphType" = 11
                              AND (
                                "FlatGraphConfigs" IS NULL
                                    OR NOT ("FlatGraphConfigs" ? '4d2fd33e6d2d3067ba37c103')
                                    OR NOT ("FlatGraphConfigs" ? '9c414491a52a7db432ff6df1')
                              );
                        """,
                suppressTransaction: false
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
