/*
 * EF Core migration that realigns the PostgreSQL Id sequence of DashboardItemFieldBaseDataSettings
 * with the rows already stored; Down is empty, so reverting leaves the sequence as set.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250811093426_Fix_Broken_Sequence_Dashboard_Item_Field_Base_Data_Settings")]
    public partial class Fix_Broken_Sequence_Dashboard_Item_Field_Base_Data_Settings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MINVALUE 0 lets setval accept 0 when the table is empty; with is_called true, a max
            // Id of 41 makes the next nextval return 42, and an empty table yields 1.
            migrationBuilder.Sql(@"
                ALTER SEQUENCE ""DashboardItemFieldBaseDataSettings_Id_seq"" MINVALUE 0 START 0;
                SELECT setval('""DashboardItemFieldBaseDataSettings_Id_seq""', COALESCE(MAX(all_ids.""Id""), 0), true)
                FROM (SELECT ""Id"" FROM ""DashboardItemFieldBaseDataSettings"") as all_ids;", suppressTransaction: false);

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
