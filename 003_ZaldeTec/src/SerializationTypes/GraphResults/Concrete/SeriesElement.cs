namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

/// <summary>
/// One series value of a category.
/// </summary>
public class SeriesElement
{
    public string? Name { get; set; }

    public string? Value { get; set; }

    /// <summary>
    /// Conditional formats met by the value; null when none.
    /// </summary>
    public Dictionary<string, FormatValue>? Format { get; set; }
}
