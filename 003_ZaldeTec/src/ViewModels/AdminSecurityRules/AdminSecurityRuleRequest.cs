/*
 * Request shape for an admin security rule: name, description, enabled and system flags, user
 * filters, and per-page matrix entries.
 */
using System.Collections.Generic;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.AdminSecurityRules;

public sealed class AdminSecurityRuleRequest
{
    public string Name { get; set; }

    public string Description { get; set; }

    public bool Enable { get; set; }

    public List<SecurityFilter> UserFilter { get; set; }

    public bool IsSystem { get; set; }

    public IEnumerable<AdminPageViewModel> Matrix { get; set; }
}
