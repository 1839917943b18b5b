using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Theme.AdminPage;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class ThemeOwnerNameResolverAdmin : IValueResolver<Theme, ThemeAdminResponse, string>
{
    public string Resolve(Theme source, ThemeAdminResponse destination, string destMember, ResolutionContext context)
    {
        var id = source.OwnerId;
        var userName = source.Owner?.UserName;

        // A null owner id or the id "ZaldeTec" shows "ZaldeTec". Otherwise the owner's user name is
        // used, which is null if Owner is not loaded.
        if (id == "ZaldeTec" || id == null)
        {
            userName = "ZaldeTec";
        }

        return userName;
    }
}
