using ZaldeTec.ViewModels.Interfaces;

namespace ZaldeTec.ViewModels.UserConnectors;

/// <summary>
/// OpenId user connector view model
/// </summary>
public sealed class OpenIdUserConnectorViewModel : UserConnectorViewModel<OpenIdConnectorSettingViewModel>, IUserConnectorViewModel
{

}
