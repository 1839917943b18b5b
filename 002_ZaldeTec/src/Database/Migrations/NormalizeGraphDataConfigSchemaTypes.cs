/*
 * An Entity Framework Core migration that runs a data-fix SQL script on upgrade and does nothing
 * on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260721144509_NormalizeGraphDataConfigSchemaTypes")]
    public partial class NormalizeGraphDataConfigSchemaTypes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No schema operations are issued here; every change comes from the named script file.
            migrationBuilder.ExecuteSqlFile(
                "Migrations/Sql/DataFix/normalize_graph_data_config_schema_types.sql", false);
        }

        /// <summary>
        /// Rolling back leaves data changed by the script as it is.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
