/*
 * EF Core migration whose upgrade step runs a SQL script file loaded from the application's output
 * directory.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations;

/// <summary>
/// UpdateExpressionFieldReferenceForSql
/// </summary>
[DbContext(typeof(DbContext.ZaldeTecDatabaseContext))]
[Migration("20251031123346_UpdateExpressionFieldReferenceForSql")]
public partial class UpdateExpressionFieldReferenceForSql : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The script must be deployed beside the built binaries, or reading it fails when the
        // migration runs.
        string filePath = Path.Combine(AppContext.BaseDirectory
        , "Migrations/Sql/DataConfigs/add_expression_field_sql_references.sql");
        // False leaves the script inside the migration's transaction.
        migrationBuilder.Sql(File.ReadAllText(filePath), false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
