namespace ZaldeTec.Core.Interfaces.LogStorage;

/// <summary>
/// What an archiving run did: how many log records it moved and the lifetime it applied.
/// </summary>
public sealed class LogsArchivedResultModel
{
    public int RecordsCount { get; init; }
    public TimeSpan LogsLifetime { get; init; }
}
