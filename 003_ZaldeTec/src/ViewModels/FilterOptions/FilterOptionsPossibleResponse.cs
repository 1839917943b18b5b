namespace ZaldeTec.ViewModels.FilterOptions;

/// <summary>
/// The values that stay possible for the requested field.
/// </summary>
public sealed class FilterOptionsPossibleResponse
{
    public List<string> Data { get; set; } = new();
}
