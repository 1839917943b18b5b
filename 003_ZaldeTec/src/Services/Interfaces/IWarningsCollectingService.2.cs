/*
 * Collects warning messages about formula filters across named data configs of one application.
 */
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services.Interfaces;

public interface IWarningsCollectingService
{
    IEnumerable<string> CollectFormulaFiltersWarnings(
        IDictionary<string, DataConfig> dataConfigs, int applicationId);
}
