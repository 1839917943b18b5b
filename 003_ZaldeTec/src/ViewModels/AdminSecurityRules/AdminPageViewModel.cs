using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.AdminSecurityRules;

/// <summary>
/// One admin page of a rule's matrix with the operations the rule allows on it; the modifiers
/// come as description texts (AdminPagesProfile turns them into AllowOperationType).
/// </summary>
public sealed class AdminPageViewModel
{
    public AdminPageType Key { get; set; }

    public List<ModifierViewModel> Modifiers { get; set; } = [];
}
