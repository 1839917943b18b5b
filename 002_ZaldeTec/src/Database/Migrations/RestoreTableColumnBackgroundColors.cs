/*
 * EF Core migration whose Up passes two SQL script paths, in order, to the ExecuteSqlFile
 * extension. Its Down is empty, so rolling this migration back leaves the database as it is.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260708072910_RestoreTableColumnBackgroundColors")]
    /// <inheritdoc />
    public partial class RestoreTableColumnBackgroundColors : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The mapping script goes first; keep this order if the data-fix script relies on what
            // it creates.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataConfigs/create_flat_key_mapping.sql");
            // The path is relative, like the one above.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataFix/restore_table_column_background_colors.sql");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
