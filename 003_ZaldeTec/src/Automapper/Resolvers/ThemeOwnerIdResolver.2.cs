/*
 * Sets a boolean on ThemeViewModel that is true when the theme's OwnerId equals the current user's
 * id. That id comes from the users service, and Result waits on it synchronously.
 */
using AutoMapper;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Theme;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class ThemeOwnerIdResolver : IValueResolver<Theme, ThemeViewModel, Boolean>
{
    private readonly IUsersService _usersService;

    public ThemeOwnerIdResolver(IUsersService usersService)
    {
        _usersService = usersService;
    }

    public bool Resolve(Theme source, ThemeViewModel destination, Boolean destMember, ResolutionContext context)
    {
        return source.OwnerId == _usersService.GetCurrentUserIdAsync().Result;
    }
}
