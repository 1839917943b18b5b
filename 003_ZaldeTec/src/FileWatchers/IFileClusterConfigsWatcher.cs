namespace ZaldeTec.Core.Interfaces.FileWatchers;

/// <summary>
/// Watches the node's cluster status file and starts or stops its background servers when the
/// file changes. Resolving it starts the watching; disposing it stops.
/// </summary>
public interface IFileClusterConfigsWatcher : IDisposable
{
}
