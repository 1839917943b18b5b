namespace ZaldeTec.SerializationTypes;

/// <summary>
/// One option of a filter: its value, and whether it is active (still possible under the other
/// filters).
/// </summary>
public class FilterResult
{
    public string Value { get; set; } = string.Empty;

    public bool Active { get; set; }
}
