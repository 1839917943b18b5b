/*
 * Applies a data change by running a SQL script, read from a file at migration time, when this
 * migration is applied.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable


namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260413111237_Fix_ConditionalFormat_Histograms")]
    public partial class Fix_ConditionalFormat_Histograms : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved from the application's base directory, so the script must be
            // deployed there; if it is missing, ReadAllText throws and the migration fails.
            var sqlFile = System.IO.Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/fix_conditional_format_histograms.sql");
            migrationBuilder.Sql(System.IO.File.ReadAllText(sqlFile));
        }

        /// <summary>
        /// Reverting runs no SQL, so changes made by Up stay in the database.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
