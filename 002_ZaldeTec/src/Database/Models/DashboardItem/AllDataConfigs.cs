/*
 * Groups named data configs by string key, with optional additional config alongside.
 */
namespace ZaldeTec.Database.Models.DashboardItem;

public sealed class AllDataConfigs
{
    public Dictionary<string, DataConfig> Main { get; set; }
    
    public DataConfigAdditional? Additional { get; set; }
}
