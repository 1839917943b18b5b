/*
 * EF Core migration that fills in every null "FlatDataKey" in "DashboardItemFields" with a random
 * key and leaves existing keys as they are; Down is empty, so a rollback keeps the generated keys.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250430111227_GenerateFlatDataKeys")]
    public partial class GenerateFlatDataKeys : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The PostgreSQL gen_random_uuid() runs once per row, so each row gets a distinct
            // value; removing the four hyphens turns the 36-character UUID text into 32 hex
            // characters.
            migrationBuilder.Sql("""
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
