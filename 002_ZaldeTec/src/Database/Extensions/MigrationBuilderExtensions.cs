/*
 * Migration helper that reads an SQL script from a path relative to the application base directory
 * and adds it as a raw SQL migration step.
 */
using System.IO;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Extensions;

public static class MigrationBuilderExtensions
{
    public static MigrationBuilder ExecuteSqlFile(this MigrationBuilder migrationBuilder,
        string relativePath,
        bool suppressTransaction = false)
    {
        var fullPath = Path.Combine(AppContext.BaseDirectory, relativePath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("SQL migration file not found: " + fullPath, fullPath);
        }

        var sql = File.ReadAllText(fullPath);
        // suppressTransaction is passed through unchanged, so when it is true the script runs
        // outside the migration transaction.
        migrationBuilder.Sql(sql, suppressTransaction);
        return migrationBuilder;
    }
}
