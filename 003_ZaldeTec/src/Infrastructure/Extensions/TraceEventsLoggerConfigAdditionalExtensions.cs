/*
 * Adds a Log overload that writes to a trace events scope how many data filter groups, RLS filters
 * and variable overrides a config holds.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class TraceEventsLoggerConfigAdditionalExtensions
    {
        public static void Log<TLog>(this TraceEventsLogScope<TLog> scope, DataConfigAdditional? configAdditional) where TLog : ITraceEventsLog
        {
            if (configAdditional != null)
            {
                // A missing collection is logged as "<null>" rather than 0, so it can be told
                // apart from an empty one.
                scope.Log($"Data filter groups count: {configAdditional.DataFilterGroups?.Count.ToString() ?? "<null>"}");
                scope.Log($"Rls filters count: {configAdditional.RlsFilters?.Count.ToString() ?? "<null>"}");
                scope.Log($"Variable overrides count: {configAdditional.VariableOverrides?.Count.ToString() ?? "<null>"}");
                return;
            }

            scope.Log($"Config additional is null");
        }
    }
}
