using ZaldeTec.ViewModels.UserConnectors;

namespace ZaldeTec.ViewModels.Settings;

/// <summary>
/// What the login page needs before anyone signs in: the active OpenID connectors, whether only
/// the profile scope is asked, AD login, the slider and the helper text.
/// </summary>
public sealed class LoginPageSettingsViewModel
{
    public List<OpenIdConnectorSettingViewModel> OpenIdSettings { get; set; }

    public bool ScopeProfileOnly { get; set; }

    public AdSettingsViewModel AdSettings { get; set; }

    public SliderSettingsViewModel SliderSettings { get; set; }

    public TextSettingsViewModel TextSettings { get; set; }
}
