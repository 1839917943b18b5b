/*
 * Runs two SQL scripts from the build output folder, renaming FormulaId to ExpressionId in each,
 * and empties NestedExpressionReferences between them; Down is empty.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250430113548_UpdateExpressionReferences")]
    public partial class UpdateExpressionReferences : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved from AppContext.BaseDirectory, so the script must be copied to
            // the output folder; the ordinal replace is case-sensitive.
            var expressionRefSql =
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_expression_field_references.sql"))
                    .Replace("FormulaId", "ExpressionId", StringComparison.Ordinal);
            migrationBuilder.Sql(expressionRefSql);
            // Empties the table so the nested script below refills it rather than adding to
            // existing rows.
            migrationBuilder.Sql("truncate \"NestedExpressionReferences\";");
            var nestedExpressionRefSql =
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_nested_expression_references.sql"))
                    .Replace("FormulaId", "ExpressionId", StringComparison.Ordinal);
            migrationBuilder.Sql(nestedExpressionRefSql);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
