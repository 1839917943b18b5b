/*
 * Applies an EF Core migration whose Up step reads a SQL script from the application's output
 * folder and runs its text against the database.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251205130533_AddTopNWithNullMeasure")]
    public partial class AddTopNWithNullMeasure : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved against AppContext.BaseDirectory, so the .sql file must be
            // copied to the build output, or ReadAllText throws and the migration fails.
            var sql = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_top_with_null_measure.sql"));
            // The whole file is passed as one SQL operation.
            migrationBuilder.Sql(sql);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
