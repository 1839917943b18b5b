using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251009090546_Refresh_Id_Sequence_In_DashboardItemBaseViewSettings")]
    public partial class Refresh_Id_Sequence_In_DashboardItemBaseViewSettings : Migration
    {
    }
}
