/*
 * Writes to a trace log scope how many data filter groups, RLS filters and variable overrides an
 * additional data config carries, or a note that the config is null.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Методы расширения для записи информации о дополнительной конфигурации в лог.
/// </summary>
public static class TraceEventsLoggerConfigAdditionalExtensions
{
    public static void Log<TLog>(this TraceEventsLogScope<TLog> scope, DataConfigAdditional configAdditional)
        where TLog : ITraceEventsLog
    {
        if (configAdditional is not null)
        {
            // A null collection is logged as "<null>", so it stays distinguishable from an empty
            // one with count 0.
            scope.Log("Data filter groups count: " + (configAdditional.DataFilterGroups?.Count.ToString() ?? "<null>"));
            scope.Log("Rls filters count: " + (configAdditional.RlsFilters?.Count.ToString() ?? "<null>"));
            scope.Log("Variable overrides count: " + (configAdditional.VariableOverrides?.Count.ToString() ?? "<null>"));
        }
        else
        {
            scope.Log("Config additional is null");
        }
    }
}
