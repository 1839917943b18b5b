namespace ZaldeTec.SerializationTypes.GraphResults;

/// <summary>
/// Result of a dashboard item query as sent to the client: the graph data and the facts about how
/// it was obtained.
/// </summary>
public class BaseGraphResult
{
    /// <summary>
    /// The graph data; null when the item has no data.
    /// </summary>
    public IBaseGraphData? Data { get; set; }

    /// <summary>
    /// The executed queries; null when they are not to be returned.
    /// </summary>
    public ICollection<string?>? QueryStrings { get; set; } = new List<string?>();

    /// <summary>
    /// Name of the <see cref="FromCacheState"/> the data came from.
    /// </summary>
    public string? FromCache { get; set; }

    /// <summary>
    /// Whether the item's display condition is met; false means the data is empty.
    /// </summary>
    public bool? IsEnabledByCondition { get; set; }

    /// <summary>
    /// Whether the query returned as many rows as the row limit allows.
    /// </summary>
    public bool IsDataRowsLimitReached { get; set; }

    /// <summary>
    /// Facts about the data, e.g. that series were cut to the limit.
    /// </summary>
    public Metadata? Metadata { get; set; }

    /// <summary>
    /// Notices for the user, e.g. that filters the item's fields could not be connected to were
    /// dropped; null when there are none.
    /// </summary>
    public List<string>? Warnings { get; set; }
}
