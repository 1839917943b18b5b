/*
 * Runs an EF Core migration whose Up step executes a raw SQL script read from a file beside the
 * application. Down is empty, so reverting leaves the script's changes in place.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20241106115446_AddExpressionFieldReferences")]
    public partial class AddExpressionFieldReferences : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is based on AppContext.BaseDirectory rather than the working directory, so
            // the .sql file must be copied into the output folder.
            var scriptPath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_expression_field_references.sql");
            // If the file is missing, File.ReadAllText throws.
            migrationBuilder.Sql(File.ReadAllText(scriptPath));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
