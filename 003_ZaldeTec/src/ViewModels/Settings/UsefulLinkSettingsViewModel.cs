namespace ZaldeTec.ViewModels.Settings;

/// <summary>
/// Settings of the useful links panel.
/// </summary>
public sealed class UsefulLinkSettingsViewModel
{
    /// <summary>
    /// The panel with useful links is shown.
    /// </summary>
    public bool Enabled { get; set; }
}
