/*
 * Adds a nullable text column FlatDataKey to DashboardItemFields, then runs a SQL script read from
 * disk at migration time; rolling back drops the column.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20241022130832_DashboardItemField_FlatDataKey")]
    public partial class DashboardItemField_FlatDataKey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "FlatDataKey",
                table: "DashboardItemFields",
                type: "text",
                nullable: true);

            // Resolved against AppContext.BaseDirectory, so the script must be present in the
            // build output or ReadAllText throws and the migration fails.
            var path = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/migrate_flat_data_keys.sql");
            var sql = File.ReadAllText(path);

            // Runs after AddColumn, so the script can use FlatDataKey.
            migrationBuilder.Sql(sql);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only drops the column, losing any values the script wrote.
            migrationBuilder.DropColumn(
                name: "FlatDataKey",
                table: "DashboardItemFields");
        }
    }
}
