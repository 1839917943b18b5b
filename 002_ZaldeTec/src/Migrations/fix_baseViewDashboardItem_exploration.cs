/*
 * Runs two SQL scripts, read as text from files under the application's base directory, as one EF
 * Core migration, in the order they are queued.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

[DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20251217125304_fix_baseViewDashboardItem_exploration")]
public partial class fix_baseViewDashboardItem_exploration : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Step 1: Run create_flat_key_mapping.sql to create the function
        var functionPath = Path.Combine(AppContext.BaseDirectory,
            "Migrations/Sql/DataConfigs/create_flat_key_mapping.sql");
        // A missing script file makes ReadAllText throw while Up builds its operations, before any
        // SQL is sent.
        var functionSql = File.ReadAllText(functionPath);
        migrationBuilder.Sql(functionSql);

        // Step 2: Fix the exploration dashboard queries
        var sqlPath = Path.Combine(AppContext.BaseDirectory,
            "Migrations/Sql/DataConfigs/fix_baseViewDashboardItem_exploration.sql");
        var sql = File.ReadAllText(sqlPath);
        migrationBuilder.Sql(sql);
    }

    /// <summary>
    /// Reverting this migration undoes nothing that Up applied.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
