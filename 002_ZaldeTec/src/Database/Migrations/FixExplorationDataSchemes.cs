/*
 * Entity Framework Core migration that runs a SQL script on upgrade and does nothing on downgrade.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations;

/// <filename>Migrations/20260324160358_FixExplorationDataSchemes.cs</filename>
[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20260324160358_FixExplorationDataSchemes")]
public partial class FixExplorationDataSchemes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // All changes come from this script file, so the migration's effect depends on its
        // contents.
        migrationBuilder.ExecuteSqlFile($"Migrations/Sql/DataConfigs/fix_data_schemes_invalid_keys.sql", false);
    }

    /// <summary>
    /// Empty, so rolling back leaves the script's changes in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {

    }
}
