/*
 * EF Core migration that applies a SQL script for KPI margin graph configurations when moving
 * forward, and runs nothing when rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260424124852_AddNewGraphConfigKeysForMarginInKpi")]
    public partial class AddNewGraphConfigKeysForMarginInKpi : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script path is relative, so it must resolve from wherever the extension method
            // reads files.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/GraphConfigs/dashboard_item_kpi_add_new_margin_graph_configs.sql", false);
        }

        /// <summary>
        /// Empty, so reverting this migration undoes none of the script's changes.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
