/*
 * Runs an EF Core migration whose Up step reads a SQL script from the application's output folder
 * and queues it to run, while Down is empty.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251203134744_MappingFix")]
    public partial class MappingFix : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path uses the application base directory rather than the working directory, so
            // the script must be copied to the build output.
            var baseDir = AppContext.BaseDirectory;
            var path = Path.Combine(baseDir, "Migrations/Sql/GraphConfigs/source_color_conditional_format.sql");
            // If the file is missing, ReadAllText throws, so Up fails before any SQL is queued.
            var sql = File.ReadAllText(path);
            migrationBuilder.Sql(sql);
        }


        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
