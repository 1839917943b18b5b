/*
 * Drops shadow tables that no longer belong to a model relationship, using the default storable
 * handler for the physical tables. A first pass deletes ShadowTablesInfo rows whose relationship
 * is gone, commits, and then drops their tables. A second pass lists the storage side's shadow
 * tables and drops those older than ten minutes that have no matching row. The first pass runs
 * first, so the rows it removes no longer protect any table in the second.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Services.Interfaces;
using System.Data;

namespace ZaldeTec.Services.Etl.ShadowTables
{
    public sealed class ShadowTablesCleaner : IShadowTablesCleanable
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly ILogger<ShadowTablesCleaner> _logger;
        private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;

        public ShadowTablesCleaner(ZaldeTecDatabaseContext db,
            IDataHandlersService dataHandlersService,
            ILogger<ShadowTablesCleaner> logger,
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
        {
            _db = db;
            _dataHandlersService = dataHandlersService;
            _logger = logger;
            _transactionManager = transactionManager;
        }

        /// <summary>
        /// Both passes use the same handler. If either throws, the error is logged and rethrown,
        /// and a failure in the first pass means the second does not run.
        /// </summary>
        public async Task DeleteUnusedShadowTablesAsync(CancellationToken cToken = default)
        {
            try
            {
                var storable = _dataHandlersService.GetDefaultStorableHandler();
                await DeleteUnusedShadowTablesFromDbAsync(storable, cToken);
                await DeleteUnusedShadowTablesFromDwhAsync(storable, cToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred when deleting unused shadow tables.");
                throw;
            }
        }

        private async Task DeleteUnusedShadowTablesFromDbAsync(IStorable storable, CancellationToken cToken = default)
        {
            // Serializable isolation keeps the read of orphaned rows and their removal consistent
            // against concurrent writers until the commit.
            await using var transaction = await _transactionManager.BeginTransactionAsync(IsolationLevel.Serializable, cToken);

            var shadowTablesInfo = await _db.ShadowTablesInfo
                .Include(x => x.ModelRelationship)
                .Where(x => x.ModelRelationship == null)
                .ToListAsync(cToken);

            _db.ShadowTablesInfo.RemoveRange(shadowTablesInfo);
            await _db.SaveChangesAsync(cToken);

            // The rows are committed away before any table is dropped, so a table whose drop fails
            // afterwards no longer has a row pointing to it.
            await transaction.CommitAsync(cToken);
            foreach (var shadowTableInfo in shadowTablesInfo)
            {
                await storable.DeleteShadowTableAsync(shadowTableInfo, cToken: cToken);

                AddLogForDeletedShadowTable(shadowTableInfo.DatabaseName, shadowTableInfo.TableName);
            }
        }

        private void AddLogForDeletedShadowTable(string databaseName, string tableName)
        {
            _logger.LogTrace("Deleted shadow table {table} from {database} database.",
                tableName, databaseName);
        }

        private async Task DeleteUnusedShadowTablesFromDwhAsync(IStorable storable, CancellationToken cToken = default)
        {
            var shadowTableDescriptors = await storable.FindAllRelationshipShadowTablesAsync(cToken);
            // Tables younger than ten minutes are kept even without a row. Run at 12:00 UTC, a
            // table created at 11:55 is skipped, while one created at 11:45 stays a candidate.
            var comparerDateTime = DateTime.UtcNow.AddMinutes(-10);
            shadowTableDescriptors = shadowTableDescriptors
                .Where(x => x.CreationDateTime < comparerDateTime);

            var shadowTablesInfo = await _db.ShadowTablesInfo.ToListAsync(cToken);

            // A descriptor is kept only when no row matches it on database, table and column name,
            // compared case-sensitively. The query is lazy and runs during the loop below, against
            // the rows loaded above.
            shadowTableDescriptors = shadowTableDescriptors
                .Where(descriptor => !shadowTablesInfo.Exists(info =>
                    string.Equals(info.DatabaseName, descriptor.DatabaseName, StringComparison.Ordinal) &&
                    string.Equals(info.TableName, descriptor.TableName, StringComparison.Ordinal) &&
                    string.Equals(info.ColumnName, descriptor.ColumnName, StringComparison.Ordinal)));

            foreach (var shadowTableDescriptor in shadowTableDescriptors)
            {
                await storable.DeleteShadowTableAsync(shadowTableDescriptor, cToken: cToken);

                AddLogForDeletedShadowTable(shadowTableDescriptor.DatabaseName, shadowTableDescriptor.TableName);
            }
        }
    }
}
