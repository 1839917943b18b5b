/*
 * Computes table totals for a request held in a GraphTypeHandlerTotalsDto. It loads the data
 * source with its parameters and gives flagged measure items hashed titles. The data warehouse
 * then builds a totals query inside one logging scope, and the query runs and is post-processed
 * inside another. An unknown or invalid data source, or an empty query, yields an empty raw
 * QueryResult. A ServiceDataBuilder returns its own ready result and skips both execution and
 * post-processing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.GraphTypeHandlers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.Infrastructure.Helpers;

public class GraphTypeHandlerTotalsHelper : IGraphTypeHandlerTotalsHelper
{
    private readonly ZaldeTecDatabaseContext   _databaseContext;
    private readonly IQueryDataService      _queryDataService;
    private readonly IDataWarehouse         _dataWarehouseHandler;
    /// <summary>
    /// Every request input comes from this object, and GetTotalsAsync writes hashed titles into its
    /// DataConfigs items, so those changes stay visible to anyone else holding the same dto.
    /// </summary>
    private readonly GraphTypeHandlerTotalsDto _dto;

    public GraphTypeHandlerTotalsHelper(ZaldeTecDatabaseContext    databaseContext, 
                                            IQueryDataService       queryDataService,
                                            IDataWarehouse          dataWarehouseHandler, 
                                            GraphTypeHandlerTotalsDto        dto)
    {
        _databaseContext        = databaseContext;
        _queryDataService       = queryDataService;
        _dataWarehouseHandler   = dataWarehouseHandler;
        _dto                    = dto;
    }

    public async Task<QueryResult> GetTotalsAsync(string constructLoggingScopeName, string executeLoggingScopeName)
    {
        var dataSource = await _databaseContext.DataSources.Include(i => i.Parameters).FirstOrDefaultAsync(f => f.Id == _dto.DataSourceId);
        var result = new QueryResult(new QueryData(), null, FromCacheState.Raw);
        // This return comes before any titles are rewritten, so the dto stays untouched when the
        // data source is missing or unusable.
        if (dataSource == null || !dataSource.IsValidDataSourceForQueryResult()) return result;

        QueryBuilder queryBuilder = default;
        // Titles become the first 15 characters of the formula hash before the query is
        // constructed, so the builder sees the hashed titles; after execution the same DataConfigs
        // are passed to ReplaceHashCodeTitlesToFormulaOnMeasures.
        foreach (var dataConfigItem in _dto.DataConfigs.Values.SelectMany(v => v.Data).Where(w => w.Properties.IsHashCodeTitle))
            dataConfigItem.Properties.Title = CryptographyHelper.GetHash(dataConfigItem.Properties.Formula)[..15];
        using (_dto.TraceEventsLogger.DeriveTraceEventsLogScope(constructLoggingScopeName))
        {
            queryBuilder = await _dataWarehouseHandler.ConstructTableTotalQueryAsync(  _dto.ApplicationId,
                                                                                                            _dto.DataConfigs,
                                                                                                            _dto.DataConfigAdditional,
                                                                                                            _dto.FlatDataConfigs,
                                                                                                            rState: null,
                                                                                                            cState: null,
                                                                                                            viewOptions: _dto.ViewOptions);
        }

        if (queryBuilder is ServiceDataBuilder serviceDataBuilder)
            return serviceDataBuilder.QueryResult;

        using (_dto.TraceEventsLogger.DeriveTraceEventsLogScope(executeLoggingScopeName))
        {
            // An empty builder skips the database call, but the empty result still goes through
            // the title replacement and string trimming below.
            var queryResult =  queryBuilder.IsEmpty()
                ? result
                : await _queryDataService.GetDataSourceQueryResultAsync(dataSource,
                    queryBuilder, _dto.QueryLimit, IsNeedWrap: true);

            queryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(_dto.DataConfigs);
            queryResult.QueryData.TrimStringValuesByMaxLength();
            return queryResult;
        }
    }
}
