/*
 * Entity Framework Core migration that fills each null FlatDataKey in the DashboardItemFields
 * table with a generated value and leaves rows that already have a key unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250430111227_GenerateFlatDataKeys")]
    public partial class GenerateFlatDataKeys : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL's gen_random_uuid is volatile, so each updated row gets its own UUID;
            // casting it to text and removing the hyphens leaves a 32-character hex string.
            migrationBuilder.Sql($"""
                                  update "DashboardItemFields"
                                  set "FlatDataKey" = replace(gen_random_uuid()::text, '-', '')
                                  where "FlatDataKey" is null;
                                  """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
