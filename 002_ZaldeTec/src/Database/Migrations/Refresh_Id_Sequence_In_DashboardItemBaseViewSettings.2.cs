using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251009090546_Refresh_Id_Sequence_In_DashboardItemBaseViewSettings")]
    public partial class Refresh_Id_Sequence_In_DashboardItemBaseViewSettings : Migration
    {
    }
}
