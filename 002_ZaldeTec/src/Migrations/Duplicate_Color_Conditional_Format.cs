/*
 * Applies an EF Core migration by reading a SQL script from disk at migration time and running its
 * whole text as one raw SQL operation.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251218124015_Duplicate_Color_Conditional_Format")]
    public partial class Duplicate_Color_Conditional_Format : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved from the application's base directory, so the script must sit
            // in the build output; if it is absent, ReadAllText throws and the migration fails.
            var sql = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/duplicate_color_conditional_formats.sql"));
            migrationBuilder.Sql(sql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
