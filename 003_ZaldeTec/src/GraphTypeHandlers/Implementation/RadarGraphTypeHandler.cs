/*
 * Produces radar graphs by delegating to the handler for line graphs. The radar handler copies its
 * configs, services and query state into that handler and returns that handler's result unchanged.
 * The parameterised constructor only initializes data configs, passing null for view options and
 * flat configs and false for export mode. The parameterless constructor leaves all setup to later
 * calls.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class RadarGraphTypeHandler : BaseGraphTypeHandler
{
    public override GraphType GraphType => GraphType.radar;

    public RadarGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult, List<GraphTypeSchemaDataConfig> graphTypeSchema)
    {
        InitializeDataConfigs(dataConfigs, dataConfigAdditional, null, graphTypeSchema, null, false);
    }

    public RadarGraphTypeHandler()
    {
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new CommonGraphResult();
    }

    public override Task<BaseGraphResult> GetResultAsync()
    {
        // A fresh line handler is fetched on each call, then configured with this handler's data
        // configs, schema and export mode.
        var graphTypeHandler = GraphTypeHandlerHelper.GetGraphTypeHandlerByType(Database.Models.Enums.GraphType.line);
        graphTypeHandler.InitializeDataConfigs(DataConfigs, DataConfigAdditional, ViewOptions, GraphSchema, FlatDataConfigs, ExportMode);
        // Passes along the query result and query string as well as the services, so the line
        // handler works on the same query data as this handler.
        graphTypeHandler.InitializeHandler(DatabaseContext, QueryDataService, DashboardQueryService, DataConfigService, FilesService, VisualizationSettings, QueryResult, ApplicationId,
            DataSource, QueryString, TraceEventsLogger);

        return graphTypeHandler.GetResultAsync();
    }
}
