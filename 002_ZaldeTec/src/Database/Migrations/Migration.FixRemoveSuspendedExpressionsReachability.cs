/*
 * An Entity Framework Core migration whose upgrade runs a data-fix SQL script, read from disk when
 * the migration is applied.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260421122030_FixRemoveSuspendedExpressionsReachability")]
    public partial class FixRemoveSuspendedExpressionsReachability : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved against the application's base directory, so the script must be
            // copied to the build output; if the file is missing, File.ReadAllText throws and the
            // migration fails.
            var sql = File.ReadAllText(
                Path.Combine(AppContext.BaseDirectory,
                "Migrations/Sql/DataFix/fix_remove_suspended_expressions_reachability.sql"));

            // The whole script text is passed to Sql as a single migration operation.
            migrationBuilder.Sql(sql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
