/*
 * Applies a one-way data fix to the ZaldeTec database as an Entity Framework Core migration: Up
 * runs a SQL script file, and Down is empty, so rolling back leaves the changed data in place.
 */
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260824121207_RestoreBubbleColorCondition")]
    public class RestoreBubbleColorCondition : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The migration id in the attribute above sets when this script runs relative to other
            // migrations.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/restore_bubble_color_condition.sql", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
