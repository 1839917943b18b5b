/*
 * Applies a data migration by running two SQL script files from the application's base directory,
 * the create_flat_key_mapping script before the fix_user_explorations script, while Down leaves
 * the data as it is.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251127065631_FixUserExplorationsFlatKeys")]
public partial class FixUserExplorationsFlatKeys : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The path resolves against AppContext.BaseDirectory, so both .sql files must be copied
        // into the build output; File.ReadAllText throws if one is missing.
        var createMappingPath = Path.Combine(
            AppContext.BaseDirectory,
            "Migrations/Sql/DataConfigs/create_flat_key_mapping.sql");
        migrationBuilder.Sql(File.ReadAllText(createMappingPath));

        var sqlPath = Path.Combine(
            AppContext.BaseDirectory,
            "Migrations/Sql/DataConfigs/fix_user_explorations.sql");

        // Operations run in the order they are added, so this script runs after the mapping
        // script.
        migrationBuilder.Sql(File.ReadAllText(sqlPath));
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Không thể rollback dữ liệu user_explorations.
        // Nếu cần rollback, restore từ backup DB.
    }
}
