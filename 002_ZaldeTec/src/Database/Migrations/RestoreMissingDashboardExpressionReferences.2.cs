/*
 * Ties the migration to ZaldeTecDatabaseContext and sets its migration identifier through
 * attributes, with an empty parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260617115700_RestoreMissingDashboardExpressionReferences")]
    public partial class RestoreMissingDashboardExpressionReferences : Migration
    {
        /// <summary>
        /// EF Core tooling creates migrations through a parameterless constructor, and this one
        /// sets no state.
        /// </summary>
        public RestoreMissingDashboardExpressionReferences()
        {
        }
    }
}
