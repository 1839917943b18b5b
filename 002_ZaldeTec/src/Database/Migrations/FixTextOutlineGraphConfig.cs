/*
 * An Entity Framework Core migration whose Up step runs a SQL script on graph configs through the
 * ExecuteSqlFile extension; Down is empty, so reverting runs nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260708125601_FixTextOutlineGraphConfig")]
    public partial class FixTextOutlineGraphConfig : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
         // The relative path is a plain string literal, so moving or renaming the script means
         // changing it here.
         migrationBuilder.ExecuteSqlFile("Migrations/Sql/GraphConfigs/update_text_outline_config.sql");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
