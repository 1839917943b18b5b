using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.QueriesCancellation.ClickHouse;
using ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;

namespace ZaldeTec.DataHandlers.QueriesCancellation.QueriesKillersCommon;

/// <summary>
/// Returns null for DMS types it cannot kill queries on; the result must be disposed.
/// </summary>
public interface IQueriesKillersFactory
{
    /// <summary>
    /// Creates query killer
    /// </summary>
    /// <param name="DMSTypeInstance">see <see cref="DMSType"/></param>
    IQueryKiller? GetQueriesKillerOrDefault(DMSType DMSTypeInstance, string connectionString);
}
