/*
 * An Entity Framework Core migration whose upgrade runs one SQL script through the project's
 * ExecuteSqlFile extension, with no matching downgrade.
 */
using ZaldeTec.Database.Extensions;
#nullable disable
#pragma warning disable CA1814
namespace ZaldeTec.Database.Migrations
{
    using DbContext;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260318123223_Restore_Lost_TextErrorValue_In_Kpi")]
    public partial class Restore_Lost_TextErrorValue_In_Kpi : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script path is relative, and the false argument is passed through to
            // ExecuteSqlFile unchanged.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/GraphConfigs/restore_kpi_error_text_graph_config.sql", false);
        }
        /// <summary>
        /// Left empty, so rolling back past this migration leaves whatever the script wrote in
        /// place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
#pragma warning restore CA1814
