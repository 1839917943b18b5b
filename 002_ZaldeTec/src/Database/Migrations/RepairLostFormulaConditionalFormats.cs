/*
 * Fills the `{CSV_VALUES}` placeholder of a data-repair SQL script with value pairs read from a
 * semicolon-separated mapping file, then runs it as a migration; rolling back drops one log table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260617140149_RepairLostFormulaConditionalFormats")]
    public partial class RepairLostFormulaConditionalFormats : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(GetSql("Mapping.csv", "repair_lost_formula_conditional_formats.sql"));
        }

        private string GetSql(string csvFile, string sqlFile)
        {
            string csv = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/GraphConfigs/Dictionaries/" + csvFile));
            // Each line shaped like `x;y;` becomes `('x', 'y'),`, so the file turns into a list of
            // SQL tuples.
            csv = Regex.Replace(csv, "(.+);(.+);", "('$1', '$2'),");
            csv = csv.Replace("\r", "");
            string sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataFix/" + sqlFile));
            // Removes the final character, so a text ending `('x', 'y'),` ends `('x', 'y')`; an
            // empty file makes `Remove(-1)` throw.
            return sql.Replace("{CSV_VALUES}", csv.Remove(csv.Length - 1));
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only this log table is dropped.
            migrationBuilder.Sql(@"drop table if exists migrationlogs.""RepairLostFormulaConditionalFormats"";");
        }
    }
}
