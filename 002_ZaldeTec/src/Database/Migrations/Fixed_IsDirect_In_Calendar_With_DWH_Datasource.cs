/*
 * EF Core migration for the ZaldeTec database context that sets IsDirect to false on calendar ETL
 * tables whose data source is a data warehouse, using one raw SQL update.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251106134936_Fixed_IsDirect_In_Calendar_With_DWH_Datasource")]
    public partial class Fixed_IsDirect_In_Calendar_With_DWH_Datasource : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL UPDATE ... FROM joins each ETL table to its data source, and quoted names
            // keep the mixed-case identifiers. The IsDirect = TRUE filter limits writes to rows
            // that actually change.
            migrationBuilder.Sql(@"
            UPDATE ""EtlTables"" et
            SET ""IsDirect"" = FALSE
            FROM ""DataSources"" ds
            WHERE et.""DataSourceId"" = ds.""Id""
              AND et.""Type"" = 1 -- Calendar
              AND et.""IsDirect"" = TRUE
              AND ds.""Category"" = 3; -- DWH
             ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            
        }
    }
}
