/*
 * Builds on the access-checking relationships proxy, passing every constructor argument straight
 * through, and adds only public access to the user-switcher provider it was given.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.Users;

namespace ZaldeTec.Services.AppModels.Proxy;

/// <summary>
/// The logger is typed to the base proxy class because that is the logger type its constructor
/// takes.
/// </summary>
public sealed class ModelRelationshipsAdminServiceProxy(
    IModelRelationshipsService                  originalService,
    IAccessCheckerFacade                        accessCheckerFacade,
    ZaldeTecDatabaseContext                        db,
    ILogger<ModelRelationshipsAccessCheckingServiceProxy> logger,
    CurrentUserSwitcherProviderProxy            currentUserProviderProxy)
    : ModelRelationshipsAccessCheckingServiceProxy(originalService, accessCheckerFacade, db, logger, currentUserProviderProxy)
{
    /// <summary>
    /// Returns the same instance handed to the base constructor, so callers share it with the base
    /// proxy.
    /// </summary>
    public CurrentUserSwitcherProviderProxy CurrentUserProviderProxy
    {
        get { return currentUserProviderProxy; }
    }
}
