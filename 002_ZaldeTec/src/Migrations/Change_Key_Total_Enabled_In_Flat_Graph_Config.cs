/*
 * Rewrites a JSONB column on dashboard items: each row holding the first key loses it, and when
 * that key was false, the second key's nested object gains 'common': false unless it already has a
 * 'common' entry.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251203142510_Change_Key_Total_Enabled_In_Flat_Graph_Config")]
    public partial class Change_Key_Total_Enabled_In_Flat_Graph_Config : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows containing the first key are touched. A non-boolean value makes the cast,
            // and so the migration, fail; JSON null yields SQL NULL, so only the key is dropped.
            // Top-level || replaces the second key with its old contents plus the added flag.
            migrationBuilder.Sql(@"
                    UPDATE ""DashboardItems""
                    SET ""FlatGraphConfigs"" =
                    (
                        ""FlatGraphConfigs"" - 'b23fba95c7849eaf6695648e'
                        ||
                    
                        CASE
                            WHEN (""FlatGraphConfigs"" -> 'b23fba95c7849eaf6695648e')::boolean = FALSE
                            THEN
                                jsonb_build_object(
                                    '26a51537758727a442c10d3e',
                                    COALESCE(
                                        ""FlatGraphConfigs"" -> '26a51537758727a442c10d3e',
                                        '{}'::jsonb
                                    ) ||
                                    CASE
                                        WHEN (""FlatGraphConfigs"" -> '26a51537758727a442c10d3e' -> 'common') IS NULL
                                        THEN jsonb_build_object('common', false)
                                        ELSE '{}'::jsonb
                                    END
                                )
                            ELSE '{}'::jsonb
                        END
                    )
                    WHERE ""FlatGraphConfigs"" ? 'b23fba95c7849eaf6695648e';
                    ");    
        }

        /// <summary>
        /// Rolling back leaves rows as Up left them; the removed key is not restored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            
        }
    }
}
