namespace ZaldeTec.ViewModels.FilterOptions;

/// <summary>
/// Asks which values of a field stay possible in an application when the given values are checked.
/// </summary>
public sealed class FilterOptionsPossibleRequest
{
    /// <summary>
    /// The external id of the application.
    /// </summary>
    public Guid ApplicationId { get; set; }

    public int FieldId { get; set; }

    /// <summary>
    /// The values checked in the filter.
    /// </summary>
    public List<string> Options { get; set; } = new();
}
