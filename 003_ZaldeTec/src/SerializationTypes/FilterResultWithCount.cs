namespace ZaldeTec.SerializationTypes;

/// <summary>
/// One value a filter offers.
/// </summary>
public sealed class FilterResult
{
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// The value can still be chosen under the other filters in force.
    /// </summary>
    public bool Active { get; set; }
}

/// <summary>
/// Value counts of a filter: all values, the chosen ones, and of the chosen ones those still
/// possible and those no longer possible under the other filters.
/// </summary>
public sealed record FilterItemCount(uint Count, uint SelectedCount, uint PossibleCount, uint ImpossibleCount);

/// <summary>
/// Values a filter offers with their counts, as the query service returns them.
/// </summary>
public sealed class FilterResultWithCount
{
    public List<FilterResult> FilterResults { get; set; } = new();

    /// <summary>
    /// The filter's display condition holds; when it does not, no values are offered.
    /// </summary>
    public bool IsEnabledByCondition { get; set; }

    /// <summary>
    /// Which cache the values came from, by name; null when they were queried.
    /// </summary>
    public string? FromCache { get; set; }

    /// <summary>
    /// Counts over the whole field, without the search text.
    /// </summary>
    public FilterItemCount? TotalItemCount { get; set; }

    /// <summary>
    /// Counts over the values matching the search text.
    /// </summary>
    public FilterItemCount? FoundItemCount { get; set; }

    /// <summary>
    /// Chosen values among the offered ones (multi-select filters).
    /// </summary>
    public List<string>? FilteredValues { get; set; }
}
