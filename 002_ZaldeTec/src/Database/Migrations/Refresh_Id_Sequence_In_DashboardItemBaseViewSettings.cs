/*
 * EF Core migration that realigns the PostgreSQL sequence behind the DashboardItemBaseViewSettings
 * Id column with the rows already stored; Down leaves the sequence as it is.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace ZaldeTec.Database.Migrations;

/// <inheritdoc />
[DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20251009090546_Refresh_Id_Sequence_In_DashboardItemBaseViewSettings")]
public partial class Refresh_Id_Sequence_In_DashboardItemBaseViewSettings : Migration {
	/// <inheritdoc />
	protected override void Up(MigrationBuilder migrationBuilder) {
		// setval makes MAX(Id) the sequence's last value, so the next generated Id is MAX plus
		// one; with a highest Id of 57, the next insert gets 58.
		migrationBuilder.Sql("SELECT setval(\n\tpg_get_serial_sequence('public.\"DashboardItemBaseViewSettings\"', 'Id'),\n\t(SELECT MAX(\"Id\") FROM public.\"DashboardItemBaseViewSettings\")\n);");
	}

	/// <inheritdoc />
	protected override void Down(MigrationBuilder migrationBuilder) {
	}
}
