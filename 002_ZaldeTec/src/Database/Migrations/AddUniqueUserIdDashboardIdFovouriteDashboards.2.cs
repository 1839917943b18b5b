using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250828164633_AddUniqueUserIdDashboardIdFovouriteDashboards")]
    public partial class AddUniqueUserIdDashboardIdFovouriteDashboards : Migration
    {
    }
}
