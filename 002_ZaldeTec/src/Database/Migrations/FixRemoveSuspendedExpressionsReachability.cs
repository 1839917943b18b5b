/*
 * Marks this class as an Entity Framework Core migration for ZaldeTecDatabaseContext, with an ID
 * made of a timestamp prefix plus the class name, so migrations sort by that prefix.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(DbContext.ZaldeTecDatabaseContext))]
    [Migration(MigrationNameFullID)]
    public partial class FixRemoveSuspendedExpressionsReachability : Migration
    {
        // ReSharper disable once InconsistentNaming
        private const string MigrationNameFullID = "20260421122030_" + nameof(FixRemoveSuspendedExpressionsReachability);

        /// <summary>
        /// EF Core creates migration instances through a public parameterless constructor.
        /// </summary>
        public FixRemoveSuspendedExpressionsReachability()
        {
        }
    }
}
