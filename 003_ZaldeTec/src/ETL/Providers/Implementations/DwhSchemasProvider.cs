/*
 * Works out which DWH schema holds temp tables and ETL table storage, reading settings, data
 * source parameters and ETL table parameters through the database context. Lookups by id load the
 * entity and then delegate to the entity-based overloads. Those overloads fetch missing parameters
 * or navigation data themselves and may assign them onto the passed entity. When no parameter
 * names a schema, temp lookups fall back to "tmp_files_" plus the database uid, and storage
 * lookups fall back to the database uid joined with the data source table name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.ETL.Providers.Implementations;

public sealed class DwhSchemasProvider : IDwhSchemasProvider
{
    private readonly DatabaseSettings _databaseSettings;
    private readonly ZaldeTecDatabaseContext _databaseContext;

    public DwhSchemasProvider(
        IOptions<DatabaseSettings> databaseSettings,
        ZaldeTecDatabaseContext databaseContext)
    {
        _databaseSettings = databaseSettings.Value;
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// (Legacy) Returns temp tables schema name
    /// </summary>
    /// <returns>Temp data schema name</returns>
    public Task<string> GetTempTableSchemaName(CancellationToken cToken = new())
    {
        return Task.FromResult(_databaseSettings.DataWarehouse.Sources.All.SchemaName);
    }

    /// <summary>
    /// Returns temp tables schema name for a given data source
    /// </summary>
    /// <returns>Temp data schema name</returns>
    public async Task<string> GetTempTableSchemaNameAsync(DataSource datasource, CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(datasource);

        // File and API sources always use the configured schema and ignore any data source
        // parameters.
        if (datasource.Category is DataSourceCategory.File or DataSourceCategory.API)
        {
            return await GetTempTableSchemaName(cToken);
        }

        // Parameters are read from the database only when the collection is null or empty, and the
        // result is stored on the passed entity, so later calls on the same object reuse it.
        if (datasource.Parameters.IsNullOrEmpty())
        {
            datasource.Parameters = await _databaseContext
                .DataSourceParameters
                .Where(dsp => dsp.DataSourceId == datasource.Id)
                .ToListAsync(cToken);
        }

        var tempTableSchema = datasource.Parameters.FirstOrDefault(p =>
                p.Name == "FileTempTableDWHSchemeName")
            ?.Value;

        // A missing parameter, or one whose value is null, falls back to the uid-based schema.
        return tempTableSchema ?? await GetTempTableOldSchemaNameAsync(cToken);
    }

    public async Task<string> GetFolderTempTableSchemaNameAsync(EtlTable etlTable, CancellationToken cToken = new())
    {
        ArgumentNullException.ThrowIfNull(etlTable);
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);

        // The data source is loaded only when it is not already attached; FirstAsync throws if no
        // row has that id.
        etlTable.DataSource ??= await _databaseContext.DataSources.FirstAsync(x => x.Id == dataSourceId, cToken);

        // Only Folder sources are accepted, and the check runs after loading, so a data source
        // filled in just above is checked as well.
        if (etlTable.DataSource.Category != DataSourceCategory.Folder)
        {
            throw new InvalidOperationException($"Method {nameof(GetFolderTempTableSchemaNameAsync)} applicable only to {DataSourceCategory.Folder} dataset's datasource category.");
        }
        
        // Unlike the data source path, these parameters come from the ETL table itself and are
        // always queried, never taken from the entity.
        var parameters = await _databaseContext
            .EtlTableParameters
            .Where(x => x.EtlTableId == etlTable.Id)
            .ToListAsync(cToken);

        var folderTempTableSchema = parameters.FirstOrDefault(x =>
                x.Name == "FolderDatasetTempTableSchema")
            ?.Value;

        return folderTempTableSchema ?? await GetTempTableOldSchemaNameAsync(cToken);
    }

    public async Task<string> GetTempTableSchemaNameByAsync(int datasourceId, CancellationToken cToken = new())
    {
        // Parameters are included so that the entity overload can skip its own query unless the
        // data source has none; a missing id throws KeyNotFoundException instead of falling back.
        var dataSource = await _databaseContext.DataSources.Include(dsource => dsource.Parameters)
            .FirstOrDefaultAsync(dsource => dsource.Id == datasourceId, cToken)
                         ?? throw new KeyNotFoundException(
                             $"Cannot find datasource with id={datasourceId}");
        return await GetTempTableSchemaNameAsync(dataSource, cToken);
    }

    public async Task<string> GetFolderTempTableSchemaNameAsync(int datasetId, CancellationToken cToken = new())
    {
        var dataSet = await _databaseContext.EtlTables.FirstOrDefaultAsync(dset => dset.Id == datasetId, cToken)
                         ?? throw new KeyNotFoundException(
                             $"Cannot find dataset with id={datasetId}");
        return await GetFolderTempTableSchemaNameAsync(dataSet, cToken);
    }

    private async Task<string> GetTempTableOldSchemaNameAsync(CancellationToken cToken = new())
    {
        var dbName = await DataBaseUidHelper.GetDatabaseUid(_databaseContext, cToken);
        // A database uid "abc", for example, gives "tmp_files_abc".
        return $"tmp_files_{dbName}";
    }

    public async Task<string> GetDefaultEtlTableStorageSchemaNameAsync(
        int dataSourceId,
        CancellationToken cToken = new())
    {
        var databaseUid = await DataBaseUidHelper.GetDatabaseUid(_databaseContext, cToken);
        var dsTableName = DwhTableNameHelper.GetDwhTableName(dataSourceId);

        // For uid "abc" and data source 5, the schema is "abc_datasource_5".
        return $"{databaseUid}_{dsTableName}";
    }

    public async Task<string> GetEtlTableStorageSchemaNameAsync(int etlTableId, CancellationToken cToken = default)
    {
        // A null from this lookup means no parameter and no file-source schema were found, so the
        // default derived from the data source id is used.
        var storageSchemaName = await GetEtlTableStorageSchemaNameOrDefaultAsync(etlTableId, cToken);
        if (storageSchemaName is not null)
        {
            return storageSchemaName;
        }

        var etlTable = await _databaseContext.EtlTables.Where(ds => ds.Id == etlTableId)
            .FirstAsync(cToken);
        var datasourceId = EtlHelper.GetDataSourceId(etlTable, true);
        return await GetDefaultEtlTableStorageSchemaNameAsync(datasourceId, cToken);
    }

    public async Task<string?> GetEtlTableStorageSchemaNameOrDefaultAsync(
        int etlTableId,
        CancellationToken cToken = default)
    {
        // FirstAsync throws when the table id does not exist, so a missing table is never reported
        // as a null schema.
        var etlTable = await _databaseContext.EtlTables
            .FirstAsync(x => x.Id == etlTableId, cToken);

        // Parameters are filtered in memory. "DwhSchema" counts for any table type, "SchemaName"
        // only for Dataset tables. DwhSchema, the location the last load recorded, wins over the data
        // set's SchemaName (the metadata step after a load read the data set from SchemaName).
        var schemaName = (await _databaseContext.EtlTableParameters
                .Where(x => x.EtlTableId == etlTableId)
                .ToListAsync(cToken))
            .Where(x => string.Equals(x.Name, "DwhSchema", StringComparison.Ordinal) ||
                        etlTable.Type == EtlTableType.Dataset &&
                        string.Equals(x.Name, "SchemaName", StringComparison.Ordinal))
            .OrderBy(x => !string.Equals(x.Name, "DwhSchema", StringComparison.Ordinal))
            .Select(x => x.Value)
            .FirstOrDefault();

        if (schemaName is not null)
        {
            return schemaName;
        }

        // Only file-category sources have a further fallback, the data source parameter
        // "DWHSchemeName"; it may itself be missing, in which case null is returned, as for every
        // other category.
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);
        var datasourceData = await _databaseContext.DataSources
            .FirstAsync(x => x.Id == dataSourceId, cToken);

        if (datasourceData.Category.IsFileSourceCategory())
        {
            return await _databaseContext.DataSourceParameters
                .Where(dsp => dsp.DataSourceId == datasourceData.Id && dsp.Name == "DWHSchemeName")
                .Select(dsp => dsp.Value)
                .FirstOrDefaultAsync(cToken);
        }

        return null;
    }

    public string GetShadowTablesSchemaName()
    {
        // The value is read straight from configuration, with no per-table or per-source override.
        return _databaseSettings.DataWarehouse.ShadowTablesSchemaName;
    }
}
