using ZaldeTec.SerializationTypes;

namespace ZaldeTec.ViewModels.Paginator;

/// <summary>
/// A page of the values a filter offers, with the counts the filter shows.
/// </summary>
public sealed class FilterResultPaginator : BasePaginator
{
    public List<FilterResult> Options { get; set; } = new();

    public List<string>? Errors { get; set; }

    public string? FromCache { get; set; }

    public bool IsEnabledByCondition { get; set; }

    public List<string>? FilteredValues { get; set; }

    /// <summary>
    /// Values matching the search text.
    /// </summary>
    public uint TotalCount { get; set; }

    public uint SelectedCount { get; set; }

    public uint PossibleCount { get; set; }

    public uint ImpossibleCount { get; set; }

    /// <summary>
    /// Values of the whole field.
    /// </summary>
    public uint AllTotalCount { get; set; }

    public uint AllSelectedCount { get; set; }

    public uint AllPossibleCount { get; set; }
}
