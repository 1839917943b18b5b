/*
 * Computes totals over all values of a table for one request held in a DTO. It loads the data
 * source, temporarily replaces flagged measure titles with short formula hashes, asks the
 * dashboard query service to build a totals query, then runs it through the query data service.
 * Title replacement must happen before construction so the built query uses the hashed titles, and
 * the result has them mapped back to formulas afterwards. Building and running are logged under
 * two caller-named trace scopes.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.GraphTypeHandlers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers
{
    /// <summary>
    /// Вычисление суммы по всем значениям таблицы
    /// </summary>
    public class GraphTypeHandlerTotalsHelper : IGraphTypeHandlerTotalsHelper
    {
        private DataSourceType _dataSourceType;
        private ZaldeTecDatabaseContext _databaseContext;
        private IQueryDataService _queryDataService;
        private IDashboardQueryService _dashboardQueryService;
        private GraphTypeHandlerTotalsDto _dto;

        /// <summary>
        /// All dependencies and the request DTO are fixed here, so one instance serves one totals
        /// request.
        /// </summary>
        public GraphTypeHandlerTotalsHelper(DataSourceType dataSourceType, ZaldeTecDatabaseContext databaseContext, IQueryDataService queryDataService, IDashboardQueryService dashboardQueryService, GraphTypeHandlerTotalsDto dto)
        {
            _dataSourceType = dataSourceType;
            _databaseContext = databaseContext;
            _queryDataService = queryDataService;
            _dashboardQueryService = dashboardQueryService;
            _dto = dto;
        }

        public async Task<QueryResult> GetTotalsAsync(string constructLoggingScopeName, string executeLoggingScopeName)
        {
            // Parameters are eagerly loaded for the later query execution; a missing id gives null
            // and an empty result.
            var dataSource = await _databaseContext.DataSources.Include(i => i.Parameters).FirstOrDefaultAsync(f => f.Id == _dto.DataSourceId);
            // Starts as an empty result that is returned unchanged when there is nothing to run.
            var queryResult = new QueryResult(new QueryData());

            if (dataSource == null || !dataSource.IsValidDataSourceForQueryResult())
            {
                return queryResult;
            }

            QueryBuilder queryBuilder = null;
            
            // Rewrites titles in place on the DTO's own data configs, which are then passed into
            // the query DTO below.
            foreach (var w in _dto.DataConfigs.Values.SelectMany(v => v.Data).Where(w => w.Properties.IsHashCodeTitle))
            {
                // Uses the first 15 characters of the formula's hash as title; a hash shorter than
                // 15 characters makes Substring throw.
                w.Properties.Title = CryptographyHelper.GetHash(w.Properties.Formula).Substring(0, 15);
            }
            
            // The scope is disposed when the block ends, so it covers only query construction.
            using (TraceEventsLogScope<TraceEventsLog> loggingScope = _dto.TraceEventsLogger.DeriveTraceEventsLogScope(constructLoggingScopeName))
            {
                var dashboardQueryDto = new DashboardQueryDTO
                {
                    ApplicationId = _dto.ApplicationId,
                    DataSourceType = _dataSourceType,
                    DataConfigs = _dto.DataConfigs,
                    DataConfigAdditional = _dto.DataConfigAdditional,
                    FlatDataConfigs = _dto.FlatDataConfigs,
                    Options = _dto.ViewOptions
                };
                
                queryBuilder = await _dashboardQueryService.ConstructTableTotalQueryAsync(dashboardQueryDto);
                
            }
            
            // A ServiceDataBuilder already carries its result, so it is returned without
            // execution, title restoration or string trimming.
            if (queryBuilder is ServiceDataBuilder serviceDataBuilder)
            {
                return serviceDataBuilder.QueryResult;
            }

            using (TraceEventsLogScope<TraceEventsLog> loggingScope = _dto.TraceEventsLogger.DeriveTraceEventsLogScope(executeLoggingScopeName))
            {
                // An empty builder skips the query, but the empty result still passes through the
                // two steps below.
                queryResult = queryBuilder.IsEmpty()
                    ? queryResult
                    : await _queryDataService.GetDataSourceQueryResultAsync(dataSource, queryBuilder, _dto.QueryLimit, noCache: false);

                // Maps the hashed titles set earlier back to their formulas in the result.
                queryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(_dto.DataConfigs);
                // Shortens over-long string values, with the logger passed in for tracing.
                queryResult.QueryData.TrimStringValuesByMaxLength(_dto.TraceEventsLogger);

                return queryResult;
            }
        }
    }
}
