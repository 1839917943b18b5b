namespace ZaldeTec.SerializationTypes;

/// <summary>
/// The options of a filter field (one page of them) with their counts.
/// </summary>
public class FilterResultWithCount
{
    public List<FilterResult> FilterResults { get; set; } = new();

    /// <summary>
    /// False when the filter's display condition is not met; the options are then empty.
    /// </summary>
    public bool IsEnabledByCondition { get; set; }

    /// <summary>
    /// Name of the cache state the options query was answered from.
    /// </summary>
    public string? FromCache { get; set; }

    /// <summary>
    /// Counts over the whole field, without the search text; null when not counted.
    /// </summary>
    public FilterItemCount? TotalItemCount { get; set; }

    /// <summary>
    /// Counts of the values that match the search text; null when not counted.
    /// </summary>
    public FilterItemCount? FoundItemCount { get; set; }

    /// <summary>
    /// The checked values found on the returned page.
    /// </summary>
    public List<string>? FilteredValues { get; set; }
}
