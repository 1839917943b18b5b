using System.Collections.Generic;
using FluentValidation;
using ZaldeTec.ViewModels.Interfaces;

namespace ZaldeTec.ViewModels.UserConnectors;

/// <summary>
/// Open Id connector setting view model
/// </summary>
public sealed class OpenIdConnectorSettingViewModel : IConnectorSettingViewModel
{
    /// <summary>
    /// Url
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Use force redirect
    /// </summary>
    public bool UseForceRedirect { get; set; }

    /// <summary>
    /// Icon
    /// </summary>
    public string Icon { get; set; }

    /// <summary>
    /// Title
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Client Id
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// Client Secret
    /// </summary>
    public string ClientSecret { get; set; }

    /// <summary>
    /// Key
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// Redirect delay
    /// </summary>
    public int RedirectDelay { get; set; }
    
    /// <summary>
    /// Redirect Uri Host
    /// </summary>
    public string RedirectUriHost { get; set; }
    
    /// <summary>
    /// Entry attributes config for custom fields
    /// </summary>
    public Dictionary<string, string> EntryAttributes { get; set; }
}

/// <summary>
/// Open id connection setting validator
/// </summary>
public sealed class OpenIdConnectorSettingViewModelValidator : AbstractValidator<OpenIdConnectorSettingViewModel>
{
    /// <inheritdoc />
    public OpenIdConnectorSettingViewModelValidator()
    {
        // A delay of zero is accepted and only negatives are rejected. No other property is
        // checked here, so a null or empty Url, ClientId or ClientSecret still passes this
        // validator.
        RuleFor(x => x.RedirectDelay).GreaterThanOrEqualTo(0);
    }
}
