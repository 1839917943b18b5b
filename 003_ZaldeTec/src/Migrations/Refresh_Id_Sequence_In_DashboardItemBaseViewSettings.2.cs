/*
 * Declares an Entity Framework Core migration for the ZaldeTec database context, which EF Core
 * orders among other migrations by the id in its Migration attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using ZaldeTec.DatabaseContext;
namespace ZaldeTec.Migrations {
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251009090546_Refresh_Id_Sequence_In_DashboardItemBaseViewSettings")]
    public partial class Refresh_Id_Sequence_In_DashboardItemBaseViewSettings : Migration {
        /// <summary>
        /// Does nothing; EF Core creates migration instances through a parameterless constructor.
        /// </summary>
        public Refresh_Id_Sequence_In_DashboardItemBaseViewSettings() {
        }
    }
}
