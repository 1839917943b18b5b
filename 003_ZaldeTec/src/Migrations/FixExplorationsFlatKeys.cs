/*
 * Runs a SQL script, loaded from disk when the migration runs, as this EF Core migration's Up
 * step; Down is empty, so rolling back leaves the script's changes in place.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251118150519_FixExplorationsFlatKeys")]
    public partial class FixExplorationsFlatKeys : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Resolved against the app's base directory, so the script must be copied to build
            // output; otherwise File.ReadAllText throws and the migration fails.
            var sqlFile = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/fix_explorations.sql");
            // With suppressTransaction false, the script runs inside the migration's transaction.
            migrationBuilder.Sql(File.ReadAllText(sqlFile), suppressTransaction: false);
        }


        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

    }
}
