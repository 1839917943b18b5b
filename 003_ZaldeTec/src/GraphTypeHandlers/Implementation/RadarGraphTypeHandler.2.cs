/*
 * Radar graph handler that computes no data of its own: it builds a column-graph handler, passes
 * it the same configs, services and query, and returns that handler's result.
 */
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class RadarGraphTypeHandler : AbstractGraphTypeHandler
{
    public override GraphType GraphType => GraphType.radar;

    public RadarGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult, List<GraphTypeSchemaDataConfig> graphTypeSchema)
    {
        // Only the configs and schema are set here; view options and flat configs stay null and
        // export mode is false.
        InitializeDataConfigs(dataConfigs, dataConfigAdditional, null, graphTypeSchema, null, false, null);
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
        var columnGraphHandler = GraphTypeHandlerHelper.GetGraphTypeHandlerByType(GraphType.column);
        columnGraphHandler.InitializeDataConfigs(DataConfigs, DataConfigAdditional, ViewOptions, GraphSchema, FlatDataConfigs, ExportMode, null);
        // Both init calls run when the result is requested, so the column handler sees this
        // handler's state as it is at that moment.
        columnGraphHandler.InitializeHandler(DatabaseContext, QueryDataService, DataConfigService, FilesService, QueryResult, ApplicationId, DataSource, QueryString, DataWarehouseHandler, TraceEventsLogger, false);
        return columnGraphHandler.GetResultAsync();
    }
}
