/*
 * Applies this migration by running a SQL script read from disk at migration time; Down is empty,
 * so rolling back leaves the script's changes in place.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251205130533_AddTopNWithNullMeasure")]
    public partial class AddTopNWithNullMeasure : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script must be present under the app's base directory at run time, or
            // ReadAllText throws and the migration fails.
            var sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/add_top_with_null_measure.sql"));
            // Passing false keeps the script inside the migration's transaction.
            migrationBuilder.Sql(sql, false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Nothing to do
        }
    }
}
