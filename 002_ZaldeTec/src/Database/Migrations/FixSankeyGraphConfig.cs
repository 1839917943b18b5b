/*
 * Registers an Entity Framework Core migration for the project's database context. Its upgrade
 * step runs a SQL script on the sankey graph configuration, and its downgrade step makes no
 * change.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260707163952_FixSankeyGraphConfig")]
    public partial class FixSankeyGraphConfig : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All of the upgrade's work is in this SQL script, so changing what this migration
            // does means editing that file.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/GraphConfigs/update_sankey_graph_config.sql");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
