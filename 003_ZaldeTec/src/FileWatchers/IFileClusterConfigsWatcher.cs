namespace ZaldeTec.Core.Interfaces.FileWatchers;

/// <summary>
/// Watches the file that says whether this instance belongs to the cluster, and starts or stops
/// the instance's background servers when it changes. The watching starts when the instance is
/// created and ends when it is disposed.
/// </summary>
public interface IFileClusterConfigsWatcher : IDisposable
{
}
