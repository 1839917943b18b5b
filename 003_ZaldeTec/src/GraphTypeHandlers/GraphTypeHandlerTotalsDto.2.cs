/*
 * Positional record that carries, as one value, a query limit, a trace logger, nullable data
 * configs, additional config, view options, flattened config items and application and data-source
 * ids.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.GraphTypeHandlers
{
    public record GraphTypeHandlerTotalsDto(
        int? QueryLimit,
        ITraceEventsLogger<TraceEventsLog> TraceEventsLogger, 
        Dictionary<string, DataConfig>? DataConfigs, 
        DataConfigAdditional DataConfigAdditional, 
        DashboardItemViewOptionsViewModel ViewOptions,
        Dictionary<string, DataConfigItem> FlatDataConfigs,
        int ApplicationId,
        int DataSourceId
    );
}
