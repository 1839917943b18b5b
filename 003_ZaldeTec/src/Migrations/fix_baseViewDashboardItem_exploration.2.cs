/*
 * Declares the partial migration class, with attributes binding it to the ZaldeTec database
 * context and its migration identifier.
 */
namespace ZaldeTec.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.DatabaseContext.ZaldeTecDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20251217125304_fix_baseViewDashboardItem_exploration")]
    public partial class fix_baseViewDashboardItem_exploration : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// The empty body means construction only runs the base Migration constructor.
        /// </summary>
        public fix_baseViewDashboardItem_exploration() { }
    }
}
