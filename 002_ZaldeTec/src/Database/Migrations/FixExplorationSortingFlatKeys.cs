/*
 * Entity Framework Core migration whose upgrade runs two SQL script files, and whose downgrade
 * does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260320142842_FixExplorationSortingFlatKeys")]
    public class FixExplorationSortingFlatKeys : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The scripts run in the order listed, first this one and then the data schemes
            // script.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataConfigs/fix_exploration_sorting_flat_keys.sql");
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataConfigs/fix_data_schemes.sql");
        }

        /// <summary>
        /// Being empty, a rollback leaves the scripts' changes in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
