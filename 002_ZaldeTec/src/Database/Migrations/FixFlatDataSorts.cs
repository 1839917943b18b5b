/*
 * EF Core migration for the ZaldeTec database context whose upgrade step runs one SQL script file
 * and whose rollback does nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260721134823_FixFlatDataSorts")]
    public partial class FixFlatDataSorts : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All changes in this step come from the referenced SQL script, not from builder
            // calls.
            migrationBuilder.ExecuteSqlFile("Migrations/Sql/DataConfigs/fix_flat_data_sorts.sql", false);
        }


        /// <summary>
        /// Rolling back leaves the database as the script left it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
