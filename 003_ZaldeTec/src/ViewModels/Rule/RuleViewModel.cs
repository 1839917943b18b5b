using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Rule;

/// <summary>
/// A security rule as the rule list and card show it.
/// </summary>
public sealed class RuleViewModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public bool IsEnabled { get; set; }

    /// <summary>
    /// Type of the resources the rule applies to.
    /// </summary>
    public ResourceType ResourceType { get; set; }

    /// <summary>
    /// Which users the rule applies to.
    /// </summary>
    public List<SecurityFilter>? UserFilter { get; set; }

    /// <summary>
    /// Which resources the rule applies to.
    /// </summary>
    public List<SecurityFilter>? ResourceFilter { get; set; }

    /// <summary>
    /// Operations the rule allows or denies.
    /// </summary>
    public List<AllowOperationType> Modifiers { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public string? ModifiedBy { get; set; }

    /// <summary>
    /// A built-in (default) rule.
    /// </summary>
    public bool IsSystem { get; set; }
}
