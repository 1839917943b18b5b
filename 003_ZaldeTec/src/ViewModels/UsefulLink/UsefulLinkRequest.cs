namespace ZaldeTec.ViewModels.UsefulLink;

/// <summary>
/// Request to create or change a useful link.
/// </summary>
public sealed class UsefulLinkRequest
{
    public string Url { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public string? Icon { get; set; }

    public bool IsEnabled { get; set; } = true;
}
