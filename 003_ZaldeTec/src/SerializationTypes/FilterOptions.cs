namespace ZaldeTec.SerializationTypes;

/// <summary>
/// The distinct values a filter field offers, or the errors that kept them from being read.
/// </summary>
public sealed class FilterOptions
{
    public List<string>? Options { get; set; }

    public List<string>? Errors { get; set; }
}
