/*
 * Produces geo heatmap results by handing the whole job to the pivot-table handler. It gets that
 * handler from GraphTypeHandlerHelper, passes it this handler's configs, services, query result,
 * data source and query string, and returns whatever it produces. Only the empty-data shape, a
 * CommonGraphResult, is defined here.
 */
using ZaldeTec.BLL.Operations.Interfaces;
using ZaldeTec.Constants.PixFiltersConstants;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DatabaseContext.Context;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Formulas;
using ZaldeTec.GraphTypeHandlers.Implementation.Abstract;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Models.DashboardGraph.GraphData;
using ZaldeTec.Infrastructure.Models.DashboardGraph.GraphData.Geo;
using ZaldeTec.Infrastructure.Models.DashboardGraph.GraphData.Geo.Concrete;
using ZaldeTec.Infrastructure.Models.DataSources;
using ZaldeTec.Interfaces.GraphTypeHandlers;
using ZaldeTec.Interfaces.QueryDataService;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.ViewOptions.Abstract;
using ZaldeTec.TraceEvents;
using ClickHouse.Client;
using Microsoft.Extensions.Localization;
using PRINETRO.MetaDB.Models.Abstract;
using System.Net.Http;
using System.Text.Json;
using PRINETRO.MetaDB.Models.Abstract.Infrastructure;
using ZaldeTec.DataConfigTuple.DataConfigTuples.Concrete;
using ZaldeTec.SerializationTypes.QueryBuilder;
using ZaldeTec.Resources.Localization;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    public sealed class GeoHeatmapGraphTypeHandler : AbstractGraphTypeHandler
    {
        public override GraphType GraphType => GraphType.GeoHeatmap;

        public override Task<BaseGraphResult> GetResultAsync()
        {
            // A fresh handler is created for the PivotTable type on each call, so no pivot state
            // is kept between requests.
            var handler = GraphTypeHandlerHelper.GetGraphTypeHandlerByType(GraphType.PivotTable);

            // Configs, view options, schema, flat configs and export mode are passed through as
            // they are. The pivot handler therefore builds its result from the same inputs this
            // handler received.
            handler.InitializeDataConfigs(DataConfigs, DataConfigAdditional, ViewOptions, GraphSchema, FlatDataConfigs, ExportMode);

            // Every argument except the last is copied from this handler;
            // isEmptyPivotTablePossible is fixed to false for heatmaps.
            handler.InitializeHandler(
                DatabaseContext,
                QueryDataService,
                DashboardQueryService,
                DataConfigService,
                FilesService,
                VisualizationSettings,
                QueryResult,
                ApplicationId,
                DataSource,
                QueryString,
                TraceEventsLogger,
                isEmptyPivotTablePossible: false
            );

            // The pivot handler's task is returned without awaiting, so its result and any
            // exception reach the caller directly.
            return handler.GetResultAsync();
        }

        public override IBaseGraphData GetEmptyGraphData()
        {
            // The empty shape matches the common result type rather than a geo-specific one.
            return new CommonGraphResult();
        }
    }
}
