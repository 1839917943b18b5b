namespace ZaldeTec.ViewModels;

/// <summary>
/// Access modifiers of a resource: of the resource itself, of its children by kind, and of its
/// parent.
/// </summary>
public class ResourceModifierViewModel
{
    public string? Self { get; set; }

    public Dictionary<string, string?>? Children { get; set; }

    public string? Parent { get; set; }
}
