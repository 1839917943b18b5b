/*
 * EF Core migration that, when applied, clears the IsDirect flag on calendar ETL tables belonging
 * to DWH data sources; its Down step is empty, so reverting it leaves those flags false.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251106134936_Fixed_IsDirect_In_Calendar_With_DWH_Datasource")]
    public partial class Fixed_IsDirect_In_Calendar_With_DWH_Datasource : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The UPDATE ... FROM join matches each ETL table to its data source by DataSourceId,
            // and the IsDirect = TRUE filter limits the rows touched, so running it again changes
            // nothing.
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
