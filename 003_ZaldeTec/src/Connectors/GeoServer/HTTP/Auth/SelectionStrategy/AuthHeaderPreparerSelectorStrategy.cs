/*
 * Picks, from every registered GeoServer header preparer, the one that matches an authorization
 * type, by testing each preparer's concrete class.
 */
using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.Connectors.GeoServer.HTTP.Auth.SelectionStrategy;

public sealed class AuthHeaderPreparerSelectorStrategy : IAuthHeaderPreparerSelectorStrategy
{
    /// <summary>
    /// Holds every registered implementation of the interface; it is enumerated again on each
    /// lookup.
    /// </summary>
    private readonly IEnumerable<IGeoServerAuthHeaderPreparer> _preparers;

    public AuthHeaderPreparerSelectorStrategy(IEnumerable<IGeoServerAuthHeaderPreparer> preparers)
    {
        _preparers = preparers;
    }

    /// <summary>
    /// Null when no preparer of the type is registered; an unknown type throws.
    /// </summary>
    public IGeoServerAuthHeaderPreparer GetAuthHeaderPreparer(GeoServerAuthType type)
    {
        // When several preparers of the same class are registered, the first in the injected order
        // wins.
        return type switch
        {
            GeoServerAuthType.Basic => _preparers.FirstOrDefault(p => p is GeoServerBasicAuthHeaderPreparer),
            GeoServerAuthType.Kerberos => _preparers.FirstOrDefault(p => p is GeoServerKerberosAuthHeaderPreparer),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown GeoServer authorization type.")
        };
    }
}
