/*
 * An Entity Framework Core migration for the ZaldeTec database context that runs a data-fix SQL
 * script when applied and does nothing when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260617115700_RestoreMissingDashboardExpressionReferences")]
    public partial class RestoreMissingDashboardExpressionReferences : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All of Up's work is in the SQL file at this relative path; the ExecuteSqlFile
            // extension defines what the false argument means.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/restore_missing_dashboard_expression_references.sql", false);
        }

        /// <summary>
        /// Empty, so reverting this migration leaves any data changes made by the script in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
