/*
 * Builds and runs meta-information queries for an ETL table. The public entry point finds the
 * table's source data source and asks a subclass for a base query. It then wraps that query in one
 * composed for the requested MetaInformationType and streams the result.
 * DetermineMetaInfoExecutionModeAsync decides, from the table's JOIN and MERGE transformations,
 * whether that query must run in the data warehouse instead of the source, and reports where the
 * first such step sits so subclasses can split the pipeline there. Subclasses supply the handler
 * and base query through the two abstract methods and may override how results are streamed.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Helpers;
using ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using System;
using static ZaldeTec.Constants.DataTypeConstants;
using static ZaldeTec.Constants.Strings;
using ZaldeTec.Infrastructure.Extensions;
using System.Linq;
namespace ZaldeTec.DataHandlers.MetaInformation;

public abstract class AbstractDataBaseMetaInformationHandler : IDataBaseMetaInformationHandler
{
    protected readonly ZaldeTecDatabaseContext _dbContext;
    protected readonly IDataSourceService _dataSourceService;
    protected readonly IDataHandlersService _dataHandlersService;

    /// <summary>
    /// Returning null means no base query could be built, and the public entry point then returns
    /// null too. It always receives the source handler and data source, never the warehouse pair.
    /// </summary>
    protected abstract Task<QueryBuilder> GetBaseQueryOrDefaultAsync(AbstractDatabaseHandler databaseHandler, EtlTable etlTable, DataSource dataSource, CancellationToken cToken = default);
    protected abstract AbstractDatabaseHandler GetDatabaseHandler(EtlTable etlTable);


    public AbstractDataBaseMetaInformationHandler(ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService, IDataSourceService dataSourceService)
    {
        _dbContext = dbContext;
        _dataSourceService = dataSourceService;
        _dataHandlersService = dataHandlersService;
    }

    public async Task<QueryResultStreaming> GetMetaInformationFromDbOrDefaultAsync(EtlTable etlTable, ICollection<EtlTableField> fields, MetaInformationType metaInformationType, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
        ArgumentNullException.ThrowIfNull(fields, nameof(fields));

        var sourceHandler = GetDatabaseHandler(etlTable);
        // The handler and data source found here describe where the table's data lives. They are
        // swapped for the warehouse pair below only when execution moves to the warehouse.
        var dataSourceId = EtlHelper.GetDataSourceId(etlTable, true);
        var sourceDs = await _dbContext.DataSources.Include(s => s.Parameters)
                                                    .FirstOrDefaultAsync(s => s.Id == dataSourceId, cToken);

        // A missing data source yields null rather than an exception.
        if (sourceDs == null)
        {
            return null;
        }
        // Passing null transformations makes the helper load them itself; the precalculated count
        // is not needed at this level.
        var (executeInDwh, _) = await DetermineMetaInfoExecutionModeAsync(etlTable, sourceDs, null, cToken);

        var baseQuery = await GetBaseQueryOrDefaultAsync(sourceHandler, etlTable, sourceDs, cToken);

        if (baseQuery == null)
        {
            return null;
        }

        var runHandler = executeInDwh ? _dataHandlersService.GetDefaultDataWarehouseHandler() : sourceHandler;
        var runDs = executeInDwh ? await _dataSourceService.GetDwhAsync(cToken) : sourceDs;

        // The composer combines the base query with the requested fields, and Create picks the
        // query shape from metaInformationType. A null from ConstructMetaInformationQueryOrDefault
        // ends the call with a null result.
        var metaInfoComposer = new MetaInformationQueryComposerFactory(runHandler, baseQuery, fields);

        var metaInfoQuery = metaInfoComposer.Create(metaInformationType)
                                            .ConstructMetaInformationQueryOrDefault();
        if (metaInfoQuery == null)
        {
            return null;
        }

        return await GetQueryResultStreamingAsync(runHandler, runDs, metaInfoQuery, cToken);
    }

    /// <summary>
    /// Returns ExecuteInDwh plus the index of the first JOIN or MERGE, which equals the number of
    /// transformations before it. For [FILTER, SORT, JOIN, FILTER] the index is 2. With no join or
    /// merge the result is (false, -1).
    /// </summary>
    protected async Task<(bool ExecuteInDwh, int PrecalculatedCount)> DetermineMetaInfoExecutionModeAsync(EtlTable etlTable, DataSource leftDs, List<DataSetTransformationViewModel>? transformations = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(etlTable, nameof(etlTable));
        ArgumentNullException.ThrowIfNull(leftDs, nameof(leftDs));
        transformations ??= await GetDataSetTransformationsAsync(etlTable, ct);

        var firstJoinIdx = transformations.FindIndex(t => t.TransformationType is DataSetTransformationType.JOIN or DataSetTransformationType.MERGE);
        
        if ( firstJoinIdx < 0)
        {
            return (false, -1);
        }

        // Only join and merge steps that name a target data set count, and a repeated target id is
        // queried once.
        var targetIds = transformations
        .Where(t => t.TransformationType is DataSetTransformationType.JOIN or DataSetTransformationType.MERGE)
        .Select(t => t.TransformationParams?.TargetDataSetId)
        .Where(id => id.HasValue)
        .Select(id => id!.Value)
        .Distinct()
        .ToArray();

        // Joins without any target id keep execution at the source but still report the index.
        if (targetIds.Length == 0)
        {
            return (false, firstJoinIdx);
        }

        // The warehouse is needed when any joined data set comes from an Excel, CSV, XML or REST
        // source, or is not direct. Ids that match no data set do not count.
        var neededForMetaInfo = await _dbContext.DataSets
            .Where(ds => targetIds.Contains(ds.Id))
            .AnyAsync(ds => ds.DataSource.Category == DataSourceCategory.Excel ||
                            ds.DataSource.Category == DataSourceCategory.Csv ||
                            ds.DataSource.Category == DataSourceCategory.Xml ||
                            ds.DataSource.Category == DataSourceCategory.Rest ||
                            !ds.IsDirect, ct);

        return (neededForMetaInfo, firstJoinIdx);        
    
    }

    /// <summary>
    /// Sends the composed query text through the handler's general streaming call.
    /// AbstractDwhMetaInformationHandler overrides this to use the warehouse-specific call.
    /// </summary>
    protected virtual async Task<QueryResultStreaming?> GetQueryResultStreamingAsync(AbstractDatabaseHandler databaseHandler,
                                                                            DataSource dataSource,
                                                                            ReadOnlyQuery metaInfoQuery,
                                                                            CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
        ArgumentNullException.ThrowIfNull(dataSource, nameof(dataSource));
        ArgumentNullException.ThrowIfNull(metaInfoQuery, nameof(metaInfoQuery));

        return await databaseHandler.GetQueryResultStreamedAsync(dataSource, metaInfoQuery.ToString(), default, cToken);
    }


    /// <summary>
    /// Loads the table's transformations read-only in SortOrder, the order that
    /// DetermineMetaInfoExecutionModeAsync measures its split index against. Enum.Parse throws when
    /// a stored TransformType is not a member name.
    /// </summary>
    protected Task<List<DataSetTransformationViewModel>> GetDataSetTransformationsAsync(EtlTable etlTable, CancellationToken cToken) => _dbContext.DataSetTransformations
                .Where(x => x.EtlTableId == etlTable.Id)
                .OrderBy(x => x.SortOrder)
                .AsNoTracking()
                .Select(s => new DataSetTransformationViewModel()
                {
                    SortOrder = s.SortOrder,
                    HasError = s.HasError,
                    TransformationType = Enum.Parse<DataSetTransformationType>(s.TransformType),
                    TransformationParams = s.TransformationTyped
                })
                .ToListAsync(cToken);
}
