/*
 * Removes shadow tables that no relationship uses, working in two passes that share one storage
 * handler. The first pass deletes ShadowTablesInfo rows with no linked ModelRelationship inside a
 * serializable transaction, commits, and only then drops the matching physical tables. The second
 * pass lists every relationship shadow table in storage and drops those older than ten minutes
 * that have no matching ShadowTablesInfo row. Because the database pass runs first, rows removed
 * there no longer protect their tables, so tables whose drop failed in the first pass can still be
 * dropped by the second pass on that run or a later one.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Etl.ShadowTables;

public sealed class ShadowTablesCleaner : IShadowTablesCleanable
{
    #region Private Fields

    private readonly ZaldeTecDatabaseContext _db;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly ILogger<ShadowTablesCleaner> _logger;
    /// <summary>
    /// Opens the serializable transaction that wraps removal of unlinked info rows.
    /// </summary>
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;

    #endregion

    #region Ctor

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

    #endregion

    #region IShadowTablesCleanable implementation

    /// <summary>
    /// Deletes shadow tables, that are not connected with any relationships
    /// </summary>
    public async Task DeleteUnusedShadowTablesAsync(CancellationToken cToken = default)
    {
        try
        {
            // Order matters: the metadata rows are trimmed before storage is compared against
            // them.
            IStorable storable = _dataHandlersService.GetDefaultStorableHandler();

            await DeleteUnusedShadowTablesFromDbAsync(storable, cToken);
            await DeleteUnusedShadowTablesFromDwhAsync(storable, cToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when deleting unused shadow tables.");

            throw;
        }
    }

    #endregion

    #region Private Methods

    private async Task DeleteUnusedShadowTablesFromDbAsync(IStorable storable, CancellationToken cToken = default)
    {
        // Serializable isolation keeps the read of unlinked rows and their removal consistent
        // against concurrent changes to the same rows.
        await using IDbContextTransaction transaction =
            await _transactionManager.BeginTransactionAsync(IsolationLevel.Serializable, cToken);

        IEnumerable<ShadowTableInfo> shadowTablesInfo = await _db.ShadowTablesInfo
            .Include(x => x.ModelRelationship)
            .Where(x => x.ModelRelationship == null)
            .ToListAsync(cToken);

        _db.ShadowTablesInfo.RemoveRange(shadowTablesInfo);
        await _db.SaveChangesAsync(cToken);

        // The commit comes before any drop, so a failed drop leaves its row already deleted and
        // the exception propagates to the caller.
        await transaction.CommitAsync(cToken);

        // The list was loaded before the commit, so dropping the tables here issues no further
        // database query.
        foreach (ShadowTableInfo shadowTableInfo in shadowTablesInfo)
        {
            await storable.DeleteShadowTableAsync(shadowTableInfo, cToken: cToken);

            AddLogForDeletedShadowTable(shadowTableInfo.DatabaseName, shadowTableInfo.TableName);
        }
    }

    private void AddLogForDeletedShadowTable(string databaseName, string tableName)
    {
        // Logged at trace level only, one entry per dropped table.
        _logger.LogTrace("Deleted shadow table {table} from {database} database.", tableName, databaseName);
    }

    private async Task DeleteUnusedShadowTablesFromDwhAsync(IStorable storable, CancellationToken cToken = default)
    {
        IEnumerable<ShadowTableDescriptor> shadowTableDescriptors = await storable.FindAllRelationshipShadowTablesAsync(cToken);
        // Example: a run at 12:00 UTC gives a cutoff of 11:50, so a table created at 11:55 is kept
        // even without a matching row.
        var comparerDateTime = DateTime.UtcNow.AddMinutes(-10);
        shadowTableDescriptors = shadowTableDescriptors
            .Where(x => x.CreationDateTime < comparerDateTime);
        // The whole info table is loaded and matched in memory. A table survives only if database,
        // table and column names all match exactly, case-sensitively.
        var shadowTablesInfo = await _db.ShadowTablesInfo.ToListAsync(cToken);

        // This filter is deferred and runs as the foreach below enumerates, against the rows
        // loaded just above.
        shadowTableDescriptors = shadowTableDescriptors.Where(descriptor =>
            !shadowTablesInfo.Exists(info =>
                string.Equals(info.DatabaseName, descriptor.DatabaseName, StringComparison.Ordinal)
                && string.Equals(info.TableName, descriptor.TableName, StringComparison.Ordinal)
                && string.Equals(info.ColumnName, descriptor.ColumnName, StringComparison.Ordinal))
        );

        foreach (ShadowTableDescriptor shadowTableDescriptor in shadowTableDescriptors)
        {
            await storable.DeleteShadowTableAsync(shadowTableDescriptor, cToken: cToken);

            AddLogForDeletedShadowTable(shadowTableDescriptor.DatabaseName, shadowTableDescriptor.TableName);
        }
    }

    #endregion
}
