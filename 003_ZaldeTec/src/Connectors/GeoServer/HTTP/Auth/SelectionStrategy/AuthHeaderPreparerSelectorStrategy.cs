using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.Models.Enums.GeoServer;
using ZaldeTec.Exceptions.Concrete;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth.SelectionStrategy;

/// <summary>
/// Picks, among the registered header preparers, the one of the geo server's authorization type.
/// Any other type throws UnknownAuthTypeException, which the connector logs and reports as a failed
/// connection.
/// </summary>
public sealed class AuthHeaderPreparerSelectorStrategy : IAuthHeaderPreparerSelectorStrategy
{
    private readonly IEnumerable<IGeoServerAuthHeaderPreparer> _authHeaderPreparers;
    private readonly IStringLocalizer<AuthHeaderPreparerSelectorStrategy> _localizer;

    public AuthHeaderPreparerSelectorStrategy(
        IEnumerable<IGeoServerAuthHeaderPreparer> authHeaderPreparers,
        IStringLocalizer<AuthHeaderPreparerSelectorStrategy> localizer)
    {
        _authHeaderPreparers = authHeaderPreparers;
        _localizer = localizer;
    }

    public IGeoServerAuthHeaderPreparer GetAuthHeaderPreparer(GeoServerAuthType type) =>
        type switch
        {
            GeoServerAuthType.Basic => _authHeaderPreparers.First(m => m is GeoServerBasicAuthHeaderPreparer),
            GeoServerAuthType.Kerberos => _authHeaderPreparers.First(m => m is GeoServerKerberosAuthHeaderPreparer),
            _ => throw new UnknownAuthTypeException(_localizer["UnknownAuthType", type])
        };
}
