/*
 * Entity Framework migration that runs a SQL script file when applied and does nothing when
 * reverted.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251031123346_UpdateExpressionFieldReferenceForSql")]
    public partial class UpdateExpressionFieldReferenceForSql : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved from the app's base directory, so the script must be copied to
            // the build output or ReadAllText throws.
            var SqlPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_expression_field_sql_references.sql");
            migrationBuilder.Sql(System.IO.File.ReadAllText(SqlPath));
        }

        /// <summary>
        /// Reverting this migration leaves the script's changes in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
           
        }
    }
}
