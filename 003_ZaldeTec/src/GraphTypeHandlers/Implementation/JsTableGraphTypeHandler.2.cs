/*
 * Serves jsTable by delegating to the handler that GraphTypeHandlerHelper returns for
 * GraphType.table, so it produces whatever that handler returns.
 */
using ZaldeTec.GraphTypeHandlers.Attributes;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using System.Threading.Tasks;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class JsTableGraphTypeHandler : BaseTableGraphTypeHandler
{
    public override GraphType GraphType => GraphType.jsTable;

    public override Task<BaseGraphResult> GetResultAsync()
    {
        AbstractGraphTypeHandler imageGraphTypeHandler = GraphTypeHandlerHelper.GetGraphTypeHandlerByType(GraphType.table);
        // The delegate receives this handler's configs, services, query result and query string,
        // so it works on the same already-fetched data. initializedForExportPurposes is always
        // passed as false.
        imageGraphTypeHandler.InitializeDataConfigs(DataConfigs, DataConfigAdditional, ViewOptions, GraphSchema, FlatDataConfigs, ExportMode);
        imageGraphTypeHandler.InitializeHandler(DatabaseContext, QueryDataService, DataConfigService, FilesService, QueryResult, ApplicationId, DataSource, QueryString, DataWarehouseHandler, TraceEventsLogger, initializedForExportPurposes: false);

        return imageGraphTypeHandler.GetResultAsync();
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new TableGraphResult();
    }
}
