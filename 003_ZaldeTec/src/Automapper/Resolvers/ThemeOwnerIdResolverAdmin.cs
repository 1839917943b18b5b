/*
 * Makes the same owner check for ThemeAdminResponse: true when the theme's OwnerId matches the
 * current user's id. The synchronous Resolve gets that id through the GetSynchronousResult
 * extension.
 */
using AutoMapper;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Theme;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class ThemeOwnerIdResolverAdmin : IValueResolver<Theme, ThemeAdminResponse, Boolean>
{
    private readonly IUsersService _usersService;

    public ThemeOwnerIdResolverAdmin(IUsersService usersService)
    {
        _usersService = usersService;
    }

    public bool Resolve(Theme source, ThemeAdminResponse destination, Boolean destMember, ResolutionContext context)
    {
        return source.OwnerId == _usersService.GetCurrentUserIdAsync().GetSynchronousResult();
    }
}
