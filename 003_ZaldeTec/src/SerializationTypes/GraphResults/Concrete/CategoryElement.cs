namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

/// <summary>
/// A category of a chart with its series values and hints.
/// </summary>
public class CategoryElement
{
    public string? Name { get; set; }

    public List<SeriesElement> Series { get; set; } = new();

    public List<CustomHintElement> CustomHints { get; set; } = new();
}
