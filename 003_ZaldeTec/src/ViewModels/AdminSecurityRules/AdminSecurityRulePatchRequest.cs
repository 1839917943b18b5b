/*
 * Request body carrying only the enabled flag for an admin security rule.
 */
namespace ZaldeTec.ViewModels.AdminSecurityRules;

public sealed class AdminSecurityRulePatchRequest
{
    public bool Enable { get; set; }
}
