/*
 * Admin page modifier extended with a string Modifier value.
 */
using ZaldeTec.Database.Entities.Admin;

namespace ZaldeTec.ViewModels.AdminSecurityRules;

public sealed class ModifierViewModel : AdminPageModifier
{
    public string Modifier { get; set; }
}
