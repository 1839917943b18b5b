/*
 * Gives the admin-facing owner name. A fixed literal OwnerId is returned as is; any other theme
 * gives the linked User's UserName, or null when User is null.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Theme;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class ThemeOwnerNameResolverAdmin : IValueResolver<Theme, ThemeAdminResponse, String?>
{
    public String? Resolve(Theme source, ThemeAdminResponse destination, String? destMember, ResolutionContext context)
    {
        return source.OwnerId == "ZaldeTec" ? source.OwnerId : source.User?.UserName;
    }
}
