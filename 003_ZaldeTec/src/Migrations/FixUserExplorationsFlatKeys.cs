/*
 * Migration whose upward step runs a SQL script read from disk; its downward step does nothing.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable enable
namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251127065631_FixUserExplorationsFlatKeys")]
public partial class FixUserExplorationsFlatKeys : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The path is relative to the app's base directory, so the script must be copied into the
        // build output.
        string sqlFile = Path.Combine(
            AppContext.BaseDirectory,
            "Migrations/Sql/DataConfigs/fix_user_explorations.sql"
        );

        // A missing file makes ReadAllText throw, so the migration fails before any SQL is queued.
        migrationBuilder.Sql(File.ReadAllText(sqlFile));
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
