/*
 * Registers a migration that runs a SQL data-fix script on upgrade and does nothing on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260507110000_FixNullDashboardItemDimensionFieldId")]
    public class FixNullDashboardItemDimensionFieldId : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/fix_null_dashboard_item_dimension_field_id.sql", false);
        }

        /// <summary>
        /// Rolling back leaves the fixed rows as they are.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
