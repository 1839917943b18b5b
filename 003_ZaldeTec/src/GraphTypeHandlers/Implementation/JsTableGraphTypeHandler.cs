/*
 * Answers a jsTable request by handing the work to the plain table handler. It fetches that
 * handler by graph type, copies its own configuration, services and query state into it, and
 * returns the table handler's result unchanged. The output shape is therefore the table result,
 * which is also what GetEmptyGraphData returns.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using System.Threading.Tasks;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class JsTableGraphTypeHandler : BaseTableGraphTypeHandler
{
    public override GraphType GraphType => GraphType.jsTable;

    public override Task<BaseGraphResult> GetResultAsync()
    {
        var tableGraphTypeHandler = GraphTypeHandlerHelper.GetGraphTypeHandlerByType(GraphType.table) as TableGraphTypeHandler;
        // Every config value and service is passed through, so the delegated run sees the same
        // inputs this handler received.
        tableGraphTypeHandler.InitializeDataConfigs(DataConfigs, DataConfigAdditional, ViewOptions, GraphSchema, 
                                                       FlatDataConfigs, ExportMode, ApplicationDataContainer);
        tableGraphTypeHandler.InitializeHandler(DatabaseContext, QueryDataService, DashboardQueryService, 
                                                   DataConfigService, FilesService, VisualizationSettings,
                                                   QueryResult, ApplicationId, DataSource, QueryString, TraceEventsLogger, false);
        // The totals helper is copied only when set; otherwise the table handler keeps its own.
        if (GraphTypeHandlerTotalsHelper != null)
        {
            tableGraphTypeHandler.GraphTypeHandlerTotalsHelper = this.GraphTypeHandlerTotalsHelper;
        }

        return tableGraphTypeHandler.GetResultAsync();
    }

    public IGraphTypeHandlerTotalsHelper GraphTypeHandlerTotalsHelper { get; set; }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new TableGraphResult();
    }
}
