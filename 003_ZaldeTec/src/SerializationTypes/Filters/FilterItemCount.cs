namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Distinct value counts of a filter field, read from the count query of the filter options:
/// all values, the values still possible under the other filters, the checked values, and the
/// checked values that are still possible. The values neither possible nor checked make the
/// impossible count.
/// </summary>
public sealed record FilterItemCount(uint Count, uint PossibleCount, uint SelectedCount, uint SelectedPossibleCount)
{
    /// <summary>
    /// Values the other filters exclude.
    /// </summary>
    public uint ImpossibleCount => Count >= PossibleCount ? Count - PossibleCount : 0;
}
