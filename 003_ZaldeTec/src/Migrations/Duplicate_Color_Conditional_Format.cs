/*
 * EF Core migration that reads a SQL script from a file beside the running assembly and runs it
 * against the database; Down does nothing, so reverting the migration leaves the script's changes.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251218124015_Duplicate_Color_Conditional_Format")]
    public partial class Duplicate_Color_Conditional_Format : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // The script must be copied to the build output under AppContext.BaseDirectory; if it
            // is missing, ReadAllText throws and the migration fails.
            var sql = File.ReadAllText(
                Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/duplicate_color_conditional_formats.sql")
            );

            // The whole file's text is queued as a single SQL operation.
            migrationBuilder.Sql(sql);
            
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
