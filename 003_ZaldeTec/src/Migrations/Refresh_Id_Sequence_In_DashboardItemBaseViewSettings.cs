/*
 * Realigns the PostgreSQL id sequence of the DashboardItemBaseViewSettings table with the highest
 * stored Id, through one raw SQL statement.
 */
namespace ZaldeTec.Migrations {
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using ZaldeTec.DatabaseContext;

    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251009090546_Refresh_Id_Sequence_In_DashboardItemBaseViewSettings")]
    public partial class Refresh_Id_Sequence_In_DashboardItemBaseViewSettings : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // setval marks the table's current MAX("Id") as the sequence's last used value, so if
            // MAX is 41 the next generated Id is 42.
            migrationBuilder.Sql("SELECT setval(\n\tpg_get_serial_sequence('public.\"DashboardItemBaseViewSettings\"', 'Id'),\n\t(SELECT MAX(\"Id\") FROM public.\"DashboardItemBaseViewSettings\")\n);");
        }

        /// <summary>
        /// Rolling back leaves the sequence where Up set it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) {
        }
    }
}
