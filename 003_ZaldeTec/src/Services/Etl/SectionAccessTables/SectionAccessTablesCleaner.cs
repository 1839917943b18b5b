/*
 * Drops section access tables from a ClickHouse warehouse schema when the application database has
 * no matching section access row. The public method checks that ClickHouse is the warehouse and
 * that a schema name is set. It then lists warehouse tables that have the fixed prefix and a
 * numeric suffix, builds expected names from every Id in the database, and drops the difference
 * one table at a time. Errors are logged and rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using ZaldeTec.Core.Configuration;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Extensions;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DataWarehouseConnectionHandlers;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Services.Interfaces;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl.SectionAccessTables;

public sealed class SectionAccessTablesCleaner : ISectionAccessTablesCleanable
{
    /// <summary>
    /// Only tables that start with this exact, case-sensitive prefix are listed or considered for
    /// dropping.
    /// </summary>
    private const string TableNamePrefix = "section_access_table_";

    private readonly ZaldeTecDatabaseContext _db;
    private readonly IDataConnectionHandlerFactory _dataConnectionHandlerFactory;
    private readonly ILogger<SectionAccessTablesCleaner> _logger;
    private readonly DatabaseSettings _databaseSettings;

    public SectionAccessTablesCleaner(ZaldeTecDatabaseContext db,
        IDataConnectionHandlerFactory dataConnectionHandlerFactory,
        ILogger<SectionAccessTablesCleaner> logger,
        IOptions<DatabaseSettings> databaseSettings)
    {
        _db = db;
        _dataConnectionHandlerFactory = dataConnectionHandlerFactory;
        _logger = logger;
        _databaseSettings = databaseSettings.Value;
    }

    public async Task DeleteUnusedSectionAccessTablesAsync(CancellationToken cToken = default)
    {
        try
        {
            // Any other warehouse returns at once, before the schema name is read or a connection
            // handler is created.
            if (_databaseSettings.CheckCLickHouseIsDwh() is false)
            {
                _logger.LogDebug("Skip deleting unused section access tables because DWH is not ClickHouse.");
                return;
            }
            var schemaName = _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName;
            if (string.IsNullOrWhiteSpace(schemaName))
            {
                // This is thrown inside the try, so the catch below logs it before it reaches the
                // caller.
                throw new InvalidOperationException("Section access tables schema name is empty.");
            }
            var dwhHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();
            var dwhTableNames = await GetSectionAccessTableNamesInDwhAsync(dwhHandler, schemaName, cToken);
            var sectionAccessTableNamesFromDb = await GetSectionAccessTableNamesFromDbAsync(cToken);
            // This is an ordinal difference. For example, if the warehouse holds
            // section_access_table_3 and section_access_table_7 and the database set contains only
            // the first, just the second is dropped. Sorting fixes the drop order.
            var orphanTableNames = dwhTableNames.Except(sectionAccessTableNamesFromDb, StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToList();
            if (orphanTableNames.Count == 0)
            {
                _logger.LogDebug("Unused section access tables were not found in DWH schema {schema}.", schemaName);
                return;
            }
            // Drops run sequentially. If one fails, tables already dropped stay dropped, and the
            // remaining ones are not attempted because the exception leaves the loop.
            foreach (var orphanTableName in orphanTableNames)
            {
                // The drop is IF EXISTS, so a table already gone does not fail the whole run.
                await dwhHandler.DeleteDataWarehouseTableAsync(schemaName, orphanTableName,
                    cToken: cToken);
                _logger.LogTrace("Deleted section access table {table} from {schema} schema.",
                    orphanTableName, schemaName);
            }
            _logger.LogInformation("Deleted {count} unused section access tables from DWH schema {schema}.",
                orphanTableNames.Count, schemaName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when deleting unused section access tables.");
            throw;
        }
    }

    private async Task<HashSet<string>> GetSectionAccessTableNamesFromDbAsync(CancellationToken cToken)
    {
        // Ids are loaded without change tracking and turned into warehouse names in memory, so a
        // table is kept only if its name equals one of these exactly.
        return (await _db.SectionAccessTables.AsNoTracking()
            .Select(x => x.Id)
            .ToListAsync(cToken))
            .Select(DwhTableNameHelper.GetEtlTableName<SectionAccessTable>)
            .ToHashSet(StringComparer.Ordinal);
    }

    private static async Task<HashSet<string>> GetSectionAccessTableNamesInDwhAsync(
        IDataWarehouseConnectionHandler dwhHandler,
        string schemaName, CancellationToken cToken)
    {
        // Backslashes and single quotes are doubled because the schema name is embedded in a
        // single-quoted SQL string literal.
        var escapedSchemaName = schemaName.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "''", StringComparison.Ordinal);
        var escapedPrefix = TableNamePrefix.Replace("'", "''", StringComparison.Ordinal);
        var sql = $"""
            SELECT name
            FROM system.tables
            WHERE database = '{escapedSchemaName}'
              AND startsWith(name, '{escapedPrefix}')
            """;
        var queryResult = await dwhHandler.GetDataWarehouseQueryResultAsync(sql, maxRows: null, cToken: cToken);
        // The first column of each row is the table name. A null from an empty row is rejected by
        // the blank check in the filter.
        return queryResult.QueryData.QueryResult.Values
            .Select(x => x.FirstOrDefault()!)
            .Where(CheckIsSectionAccessTableName)
            .Select(tableName => tableName)
            .ToHashSet(StringComparer.Ordinal);
    }

    private static bool CheckIsSectionAccessTableName(string tableName)
    {
        if (string.IsNullOrWhiteSpace(tableName))
        {
            return false;
        }
        if (tableName.StartsWith(TableNamePrefix, StringComparison.Ordinal) is false)
        {
            return false;
        }
        // The suffix must parse as an int. section_access_table_42 passes, while
        // section_access_table_tmp or a bare prefix fails and is never dropped.
        var id = tableName[TableNamePrefix.Length..];
        return int.TryParse(id, out _);
    }
}
