using ZaldeTec.Database.Models.Admin;

namespace ZaldeTec.ViewModels.AdminSecurityRules;

public sealed class ModifierViewModel : ModifierModel
{
    public string Modifier { get; set; }
}
