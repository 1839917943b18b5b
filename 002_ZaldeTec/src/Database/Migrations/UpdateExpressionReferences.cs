/*
 * Migration that reloads expression reference data by running two SQL scripts read from the app's
 * base directory, with "FormulaId" changed to "ExpressionId" in their text.
 */
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations;

[DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
[Migration("20250430113548_UpdateExpressionReferences")]
public partial class UpdateExpressionReferences : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_expression_field_references.sql");
        // The file is read when Up runs, and every case-sensitive "FormulaId" in it is swapped
        // before the SQL is queued.
        migrationBuilder.Sql(File.ReadAllText(path).Replace("FormulaId", "ExpressionId"));

        // Empties the table before the next script refills it.
        migrationBuilder.Sql("truncate \"NestedExpressionReferences\";");

        path = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_nested_expression_references.sql");
        migrationBuilder.Sql(File.ReadAllText(path).Replace("FormulaId", ("ExpressionId")));
    }


    /// <summary>
    /// Down is empty, so rolling back leaves the data as it is.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
