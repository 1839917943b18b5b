namespace ZaldeTec.ViewModels.Resources;

/// <summary>
/// Because this is a record, two instances with equal fields compare equal.
/// </summary>
public sealed record ModifiersViewModel
{
    /// <summary>
    /// Id of the resource type ( which can be a visual, a page, a report, or a dashboard)
    /// </summary>
    public int ResourseType { get; set; }

    /// <summary>
    /// A string containing all the modifiers
    /// </summary>
    public string ModifiersString { get; set; } = null!;
}
