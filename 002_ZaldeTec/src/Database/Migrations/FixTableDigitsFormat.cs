/*
 * EF Core migration whose Up step runs a single SQL script file. Down performs no steps, so
 * rolling it back leaves the data as the script left it.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260731132836_FixTableDigitsFormat")]
    public partial class FixTableDigitsFormat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // Runs the script at this relative path through the project's ExecuteSqlFile
            // extension. The SQL itself is kept in that file, not in this migration.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/GraphConfigs/migrate_table_number_digits_to_flat_graph_config.sql", false);

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            
        }
    }
}
