namespace ZaldeTec.ViewModels.Settings;

/// <summary>
/// Login page: whether users may sign in with their directory (AD) account.
/// </summary>
public sealed class AdSettingsViewModel
{
    public bool UseAdAuth { get; set; }
}
