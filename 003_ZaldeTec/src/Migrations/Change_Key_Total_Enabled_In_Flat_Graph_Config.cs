/*
 * Reshapes stored dashboard chart settings by rewriting the FlatGraphConfigs JSON column of
 * DashboardItems in PostgreSQL. Up visits only rows that hold the first key, drops that key, and
 * when its value was false records the same setting as "common": false inside the object under the
 * second key. Down is empty, so reverting leaves the rewritten rows as they are.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251203142510_Change_Key_Total_Enabled_In_Flat_Graph_Config")]
    public partial class Change_Key_Total_Enabled_In_Flat_Graph_Config : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The "-" operator removes the first key and "||" merges in the CASE result; a later
            // key wins, so the rebuilt second-key object replaces the old one. COALESCE supplies
            // an empty object when the second key is absent, and an existing "common" is kept. A
            // true or null value merges in nothing. Example: {first: false, second: {"x": 1}}
            // becomes {second: {"x": 1, "common": false}}.
            migrationBuilder.Sql(
                """

                            UPDATE "DashboardItems"
                            SET "FlatGraphConfigs" =
                            (
                                "FlatGraphConfigs" - 'b23fba95c7849eaf6695648e'
                                ||
                            
                                CASE
                                    WHEN ("FlatGraphConfigs" -> 'b23fba95c7849eaf6695648e')::boolean = FALSE
                                    THEN
                                        jsonb_build_object(
                                            '26a51537758727a442c10d3e',
                                            COALESCE(
                                                "FlatGraphConfigs" -> '26a51537758727a442c10d3e',
                                                '{}'::jsonb
                                            ) ||
                                            CASE
                                                WHEN ("FlatGraphConfigs" -> '26a51537758727a442c10d3e' -> 'common') IS NULL
                                                THEN jsonb_build_object('common', false)
                                                ELSE '{}'::jsonb
                                            END
                                        )
                                    ELSE '{}'::jsonb
                                END
                            )
                            WHERE "FlatGraphConfigs" ? 'b23fba95c7849eaf6695648e';
                            """
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
