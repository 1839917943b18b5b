using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Rule;

/// <summary>
/// Body of a request that creates or changes a security rule; it maps onto SecurityRule, with
/// Modifiers becoming AllowOperations and IsEnabled becoming Enable.
/// </summary>
public class RuleRequestModel
{
    public string Name { get; set; }

    public string Description { get; set; }

    public bool IsEnabled { get; set; }

    public ResourceType ResourceType { get; set; }

    public List<SecurityFilter> UserFilter { get; set; }

    public List<SecurityFilter> ResourceFilter { get; set; }

    public List<AllowOperationType>? Modifiers { get; set; }
}
