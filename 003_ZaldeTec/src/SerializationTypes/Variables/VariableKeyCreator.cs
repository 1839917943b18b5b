/*
 * Builds a VariableKey from an application id, expression and optional SQL-mode flag, copying
 * filter settings from optional extra config.
 */
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.SerializationTypes.Variables;

public static class VariableKeyCreator
{
    /// <summary>
    /// A null dataConfigAdditional leaves DataFilters, RlsFilters and VariableOverrides null
    /// instead of throwing.
    /// </summary>
    public static VariableKey Create(int appId, string expression, bool? isSqlMode,
                                     DataConfigAdditional dataConfigAdditional)
        => new()
        {
            IsSqlMode = isSqlMode,
            Expression = expression,
            ApplicationId = appId,
            DataFilters = dataConfigAdditional?.DataFilterGroups,
            RlsFilters = dataConfigAdditional?.RlsFilters,
            VariableOverrides = dataConfigAdditional?.VariableOverrides
        };
}
