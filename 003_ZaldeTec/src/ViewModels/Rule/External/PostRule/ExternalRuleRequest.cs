/*
 * Holds the body of an externally posted security rule in external enum types, which
 * ExternalRuleRequestMapper converts to database enums.
 */
namespace ZaldeTec.ViewModels.Rule.External.PostRule;

using ZaldeTec.Core.Enums.External;

public sealed record ExternalRuleRequest
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    public bool IsEnabled { get; set; }

    public ExternalResourceType ResourceType { get; set; }

    /// <summary>
    /// The mapper calls ConvertAll on this list and on ResourceFilter without a null check, unlike
    /// Modifiers.
    /// </summary>
    public List<ExternalSecurityFilter> UserFilter { get; set; } = null!;

    public List<ExternalSecurityFilter> ResourceFilter { get; set; } = null!;

    public List<ExternalAllowOperationType>? Modifiers { get; set; }
}
