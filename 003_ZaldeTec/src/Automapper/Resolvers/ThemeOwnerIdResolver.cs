/*
 * AutoMapper value resolvers that set a boolean on the theme view model and on the admin theme
 * response. The value is true when the theme's OwnerId equals the current user's id from
 * IUsersService. The async lookup is waited on synchronously because IValueResolver.Resolve cannot
 * be async.
 */
using AutoMapper;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Theme;
using ZaldeTec.ViewModels.Theme.AdminPage;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class ThemeOwnerIdResolver : IValueResolver<Theme, ThemeViewModel, bool>
{
    private readonly IUsersService _usersService;

    public ThemeOwnerIdResolver(IUsersService usersService)
    {
        _usersService = usersService;
    }

    /// <summary>
    /// Reading Task.Result blocks the mapping thread until the id arrives and wraps any failure in
    /// an AggregateException.
    /// </summary>
    public bool Resolve(Theme source, ThemeViewModel destination, bool destMember, ResolutionContext context) =>
        source.OwnerId == _usersService.GetCurrentUserIdAsync().Result;
}

public sealed class ThemeOwnerIdResolverAdmin : IValueResolver<Theme, ThemeAdminResponse, bool>
{
    private readonly IUsersService _usersService;

    public ThemeOwnerIdResolverAdmin(IUsersService usersService)
    {
        _usersService = usersService;
    }

    public bool Resolve(Theme source, ThemeAdminResponse destination, bool destMember, ResolutionContext context) =>
        source.OwnerId == _usersService.GetCurrentUserIdAsync().GetSynchronousResult();
}
