namespace ZaldeTec.ViewModels.Settings;

/// <summary>
/// Login page: whether the slider is shown.
/// </summary>
public sealed class SliderSettingsViewModel
{
    public bool IsDisplayed { get; set; }
}
