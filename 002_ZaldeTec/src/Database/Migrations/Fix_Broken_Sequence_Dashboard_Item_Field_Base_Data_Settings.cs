/*
 * Entity Framework Core migration that realigns the PostgreSQL id sequence of
 * DashboardItemFieldBaseDataSettings with the rows already stored.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250811093426_Fix_Broken_Sequence_Dashboard_Item_Field_Base_Data_Settings")]
    public partial class Fix_Broken_Sequence_Dashboard_Item_Field_Base_Data_Settings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MINVALUE 0 lets setval accept 0 on an empty table. With is_called true, the next id
            // is MAX+1: a highest Id of 41 gives 42, and no rows gives 1.
            migrationBuilder.Sql(
                @"
                ALTER SEQUENCE ""DashboardItemFieldBaseDataSettings_Id_seq"" MINVALUE 0 START 0;
                SELECT setval('""DashboardItemFieldBaseDataSettings_Id_seq""', COALESCE(MAX(all_ids.""Id""), 0), true)
                FROM (SELECT ""Id"" FROM ""DashboardItemFieldBaseDataSettings"") as all_ids;");
        }

        /// <summary>
        /// Rolling back leaves the sequence as Up set it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }

}
