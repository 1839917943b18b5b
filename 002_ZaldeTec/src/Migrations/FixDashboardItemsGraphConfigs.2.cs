/*
 * Declares an Entity Framework Core migration bound to ZaldeTecDatabaseContext, whose timestamped
 * id sets its order among the context's migrations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251124082249_FixDashboardItemsGraphConfigs")]
    public partial class FixDashboardItemsGraphConfigs : Migration
    {
        /// <summary>
        /// Empty constructor; EF Core instantiates migrations through a public parameterless
        /// constructor, so it must stay public.
        /// </summary>
        public FixDashboardItemsGraphConfigs()
        {

        }
    }
}
