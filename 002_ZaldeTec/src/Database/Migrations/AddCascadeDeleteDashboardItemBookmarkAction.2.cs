using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251006153148_AddCascadeDeleteDashboardItemBookmarkAction")]
    public partial class AddCascadeDeleteDashboardItemBookmarkAction : Migration
    {
    }
}
