using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20240918160823_Add_DashboardItemSorts")]
    public partial class Add_DashboardItemSorts : Migration
    {
    }
}
