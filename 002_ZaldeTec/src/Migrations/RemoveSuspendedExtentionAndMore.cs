/*
 * An EF Core migration that drops the ApplicationFormulaId and VariableId columns from Expressions
 * and then runs a data-fix SQL script read from disk; Down only re-adds the two columns.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260209122603_RemoveSuspendedExtentionAndMore")]
    public partial class RemoveSuspendedExtentionAndMore : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With suppressTransaction false, this statement and the script below run inside the
            // migration's transaction.
            migrationBuilder.Sql(@"
                                    ALTER TABLE ""Expressions""
                                    DROP COLUMN ""ApplicationFormulaId"",
                                    DROP COLUMN ""VariableId""", suppressTransaction: false);

            // The path is resolved against AppContext.BaseDirectory, so the script must be present
            // in the build output or ReadAllText throws and the migration fails.
            String commands = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Migrations/Sql//DataFix/remove_suspended_expressions_and_more.sql"));
            migrationBuilder.Sql(commands, suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restored columns are nullable with a NULL default, so every existing row gets NULL
            // rather than its earlier value.
            migrationBuilder.Sql(@"
                                    ALTER TABLE ""Expressions""
                                    ADD COLUMN ""ApplicationFormulaId"" INT DEFAULT NULL,
                                    ADD COLUMN ""VariableId"" INT DEFAULT NULL", suppressTransaction: false);
        }
    }
}
