/*
 * Resolves data warehouse schema names for temporary and storage tables of datasources and ETL
 * tables. Each lookup first checks a named parameter stored with the datasource or ETL table, then
 * falls back to a name built from the database UID of DataBaseUidHelper or to a schema from
 * DatabaseSettings. Overloads taking an integer id load the entity from the shared context and
 * delegate to the entity overloads. Passed entities can be changed: missing Parameters or
 * DataSource navigations are loaded and assigned onto the caller's object.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Configuration;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.ETL.Helpers;
using System.Collections.Generic;

namespace ZaldeTec.ETL.Providers.Implementations;

public sealed class DwhSchemasProvider : IDwhSchemasProvider
{
    /// <summary>
    /// Settings are read once from the options at construction, so later configuration changes are
    /// not seen by this instance.
    /// </summary>
    private readonly DatabaseSettings _databaseSettings;
    private readonly ZaldeTecDatabaseContext _databaseContext;

    public DwhSchemasProvider(IOptions<DatabaseSettings> databaseSettings,
        ZaldeTecDatabaseContext databaseContext)
    {
        _databaseSettings = databaseSettings.Value;
        _databaseContext = databaseContext;
    }
    
    /// <summary>
    /// Wraps the shared temp schema from settings in an already completed task; no database call is
    /// made.
    /// </summary>
    public Task<string> GetTempTableSchemaName(CancellationToken cToken = default)
        => Task.FromResult(_databaseSettings.DataWarehouse.Sources.All.SchemaName);

    /// <summary>
    /// File and OLAP datasources always use the settings schema; other categories use the
    /// "FileTempTableDWHSchemeName" parameter, or "tmp_files_" plus the database UID when it is
    /// absent.
    /// </summary>
    public async Task<string> GetTempTableSchemaNameAsync(DataSource datasource, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(datasource);

        if (datasource.Category is DataSourceCategory.File or DataSourceCategory.OLAP)
            return await GetTempTableSchemaName(cToken);

        // Parameters are queried only when the collection is null or empty, and the loaded list is
        // assigned to the caller's datasource, so a second call skips the query.
        if (datasource.Parameters.IsNullOrEmpty())
        {
            datasource.Parameters = await _databaseContext.DataSourceParameters
                .Where(dsp => dsp.DataSourceId == datasource.Id)
                .ToListAsync(cToken);
        }

        // The first parameter with this exact name wins; its value can still be null, which also
        // leads to the UID-based fallback.
        var sheme = datasource.Parameters
            .FirstOrDefault(p => p.Name == "FileTempTableDWHSchemeName")?.Value;
        if (sheme is not null)
            return sheme;

        // Example: a database UID of "ab" yields "tmp_files_ab".
        return await GetTempTableOldSchemaNameAsync(cToken);
    }

    /// <summary>
    /// Valid only for ETL tables whose datasource has category FolderWithFiles; any other category
    /// throws InvalidOperationException after the datasource has been loaded.
    /// </summary>
    public async Task<string> GetFolderTempTableSchemaNameAsync(EtlTable etlTable, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable);

        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, withCaching: true);
        // The datasource is loaded only if the navigation is empty, and FirstAsync throws when no
        // datasource has the resolved id.
        etlTable.DataSource ??= await _databaseContext.DataSources.FirstAsync(x => x.Id == dataSourceId, cToken);

        if (etlTable.DataSource.Category != DataSourceCategory.FolderWithFiles)
        {
            throw new InvalidOperationException($"Method {nameof(GetFolderTempTableSchemaNameAsync)} " +
                $"applicable only to {DataSourceCategory.FolderWithFiles} dataset's datasource category.");
        }

        // All parameters of the ETL table are fetched, then the "FolderDatasetTempTableSchema"
        // name is matched in memory; without it the "tmp_files_" UID name is returned.
        var tempTableSchemeName = (await _databaseContext.EtlTableParameters
            .Where(x => x.EtlTableId == etlTable.Id).ToListAsync(cToken))
            .FirstOrDefault(x => x.Name == "FolderDatasetTempTableSchema")
            ?.Value;
        if (tempTableSchemeName is not null) return tempTableSchemeName;
        
        return await GetTempTableOldSchemaNameAsync(cToken);
    }

    public async Task<string> GetTempTableSchemaNameByAsync(int datasourceId, CancellationToken cToken = default)
    {
        // Including Parameters lets GetTempTableSchemaNameAsync use them directly unless the
        // datasource has none stored.
        var datasource = await _databaseContext.DataSources
            .Include(dsource => dsource.Parameters)
            .FirstOrDefaultAsync(dsource => dsource.Id == datasourceId, cToken)
        ?? throw new KeyNotFoundException($"Cannot find datasource with id={datasourceId}");

        return await GetTempTableSchemaNameAsync(datasource, cToken);
    }

    public async Task<string> GetFolderTempTableSchemaNameAsync(int datasetId, CancellationToken cToken = default)
    {
        // Looks the id up among all EtlTables rows and throws KeyNotFoundException when none
        // matches.
        var dataset = await _databaseContext.EtlTables
            .FirstOrDefaultAsync(dset => dset.Id == datasetId, cToken)
        ?? throw new KeyNotFoundException($"Cannot find dataset with id={datasetId}");

        return await GetFolderTempTableSchemaNameAsync(dataset, cToken);
    }

    private async Task<string> GetTempTableOldSchemaNameAsync(CancellationToken cToken = default)
    {
        var databaseUid = await DataBaseUidHelper.GetDatabaseUid(_databaseContext, cToken);
        return "tmp_files_" + databaseUid;
    }
    
    /// <summary>
    /// Joins the database UID and the datasource table name, for example UID "ab" and datasource 7
    /// give "ab_datasource_7"; the preview prefix is never applied.
    /// </summary>
    public async Task<string> GetDefaultEtlTableStorageSchemaNameAsync(int dataSourceId, CancellationToken cToken = default) =>
        (await DataBaseUidHelper.GetDatabaseUid(_databaseContext, cToken)) + $"_{DwhTableNameHelper.GetDwhTableName(dataSourceId, isPreliminary: false)}";

    /// <summary>
    /// Prefers a schema found by GetEtlTableStorageSchemaNameOrDefaultAsync and only otherwise
    /// builds the default name from the table's datasource id.
    /// </summary>
    public async Task<string> GetEtlTableStorageSchemaNameAsync(int etlTableId, CancellationToken cToken = default)
    {
        var storageSchemaForEtlTable = await GetEtlTableStorageSchemaNameOrDefaultAsync(etlTableId, cToken);
        if (storageSchemaForEtlTable is not null) return storageSchemaForEtlTable;

        // FirstAsync throws if the ETL table id does not exist.
        var etlTable = await _databaseContext.EtlTables
            .Where(ds => ds.Id == etlTableId)
            .FirstAsync(cToken);

        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, withCaching: true);

        return await GetDefaultEtlTableStorageSchemaNameAsync(dataSourceId, cToken);
    }

    /// <summary>
    /// Returns null when neither the ETL table nor a file-category datasource provides a schema
    /// parameter.
    /// </summary>
    public async Task<string?> GetEtlTableStorageSchemaNameOrDefaultAsync(int etlTableId, CancellationToken cToken = default)
    {
        // Throws before any parameter lookup if the ETL table id does not exist.
        var etlTable = await _databaseContext.EtlTables.FirstAsync(x => x.Id == etlTableId, cToken);
        // "DwhSchema" matches for every table type, "SchemaName" only for SectionAccess tables;
        // when both exist, the first in query result order wins, not a fixed priority.
        var storageSchemaForEtlTable = (await _databaseContext.EtlTableParameters
            .Where(x => x.EtlTableId == etlTableId).ToListAsync(cToken))
            .Where(x => x.Name.Equals("DwhSchema", StringComparison.Ordinal) 
                || (etlTable.Type == EtlTableType.SectionAccess && x.Name.Equals("SchemaName", StringComparison.Ordinal)))
            .Select(x => x.Value)
            .FirstOrDefault();

        if (storageSchemaForEtlTable is not null) return storageSchemaForEtlTable;

        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, withCaching: true);

        var datasourceData = await _databaseContext.DataSources.FirstAsync(x => x.Id == dataSourceId, cToken);
        // Only file source categories can supply "DWHSchemeName"; the query yields null if that
        // parameter is missing.
        if (datasourceData.Category.IsFileSourceCategory())
        {
            return await _databaseContext.DataSourceParameters
                .Where(dsp => dsp.DataSourceId == datasourceData.Id && dsp.Name == "DWHSchemeName")
                .Select(dsp => dsp.Value)
                .FirstOrDefaultAsync(cToken);
        }

        return null;
    }
    
    /// <summary>
    /// Returned synchronously from settings, unlike the other lookups.
    /// </summary>
    public string GetShadowTablesSchemaName() => _databaseSettings.DataWarehouse.ShadowTablesSchemaName;
}
