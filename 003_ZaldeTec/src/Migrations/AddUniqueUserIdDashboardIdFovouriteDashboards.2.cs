using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250828164633_AddUniqueUserIdDashboardIdFovouriteDashboards")]
    public partial class AddUniqueUserIdDashboardIdFovouriteDashboards : Migration
    {
    }
}
