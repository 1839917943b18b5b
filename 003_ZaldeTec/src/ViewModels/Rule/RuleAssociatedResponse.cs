namespace ZaldeTec.ViewModels.Rule;

/// <summary>
/// A rule found by the audit; Modifiers joins the descriptions of its allowed operations.
/// </summary>
public sealed record RuleAssociatedResponse
{
    public int Id { get; init; }

    public string Name { get; init; }

    public string? Description { get; init; }

    public bool IsEnabled { get; init; }

    public bool IsSystem { get; init; }

    public string Modifiers { get; init; } = string.Empty;
}
