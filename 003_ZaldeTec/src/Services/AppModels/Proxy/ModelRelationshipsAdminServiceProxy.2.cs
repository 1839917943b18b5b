/*
 * Wraps the access-checking relationships proxy and adds no overrides; its only addition is public
 * access to the user-provider proxy it was built with.
 */
using Microsoft.Extensions.Logging;

using ZaldeTec.DatabaseContext;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppData;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.Interfaces.UserSecurity;
using ZaldeTec.Services.Users;

namespace ZaldeTec.Services.AppModels.Proxy;

public sealed class ModelRelationshipsAdminServiceProxy : ModelRelationshipsAccessCheckingServiceProxy
{
    public ModelRelationshipsAdminServiceProxy(IModelRelationshipsService originalService, IResourceService resourceService, CurrentUserSwitcherProviderProxy currentUserProviderProxy, ZaldeTecDatabaseContext db, ILogger<ModelRelationshipsAccessCheckingServiceProxy> logger)
        : base(originalService, resourceService, currentUserProviderProxy, db, logger)
    {
        // Kept here as well, so holders of this proxy reach the same instance that was handed to
        // the base constructor.
        CurrentUserProviderProxy = currentUserProviderProxy;
    }

    public CurrentUserSwitcherProviderProxy CurrentUserProviderProxy { get; }
}
