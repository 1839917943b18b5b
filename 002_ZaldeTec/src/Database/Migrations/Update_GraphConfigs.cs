/*
 * Migration that reads a semicolon-separated mapping file, turns it into a list of SQL value
 * tuples, and inserts that list into three SQL scripts that run in order.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using System.Text.RegularExpressions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250407103245_Update_GraphConfigs")]
    public partial class Update_GraphConfigs : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            string strValues = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/GraphConfigs/Dictionaries/Mapping.csv"));
            // Each line "a;b;" becomes ('{a}', 'b'), and then every slash in the text becomes a
            // comma, so "x/y;z;" ends as ('{x,y}', 'z'),; lines without two semicolons are left
            // unchanged.
            strValues = Regex.Replace(strValues, "(.+);(.+);", "(\'{$1}\', \'$2\'),").Replace('/', ',').Replace("\r", "");
            migrationBuilder.Sql(GetSql("dashboard_item_new_graph_configs.sql", strValues));
            migrationBuilder.Sql(GetSql("theme_new_graph_congifs.sql", strValues));
            migrationBuilder.Sql(GetSql("application_new_graph_configs.sql", strValues));
        }

        private string GetSql(string sqlFile, string values)
        {
            // Drops the final character of values before inserting it in place of {CSV_VALUES}; an
            // empty values string makes Remove throw.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, $"Migrations/Sql/GraphConfigs/{sqlFile}"))
                .Replace("{CSV_VALUES}", values.Remove(values.Length - 1));
        }

        /// <summary>
        /// Left empty, so reverting this migration leaves the SQL changes in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
