/*
 * Applies an external SQL script as an Entity Framework migration step.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251118150519_FixExplorationsFlatKeys")]
    public partial class FixExplorationsFlatKeys : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script must be copied to the build output, since the path is resolved from the
            // application's base directory; if it is missing, ReadAllText throws and the migration
            // fails.
            var sqlPath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/fix_explorations.sql");
            // With suppressTransaction false, the script runs inside the migration's transaction.
            migrationBuilder.Sql(File.ReadAllText(sqlPath), suppressTransaction: false);
        }

        /// <summary>
        /// Reverting runs no SQL, so the script's changes remain.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
