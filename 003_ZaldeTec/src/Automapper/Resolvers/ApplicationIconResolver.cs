/*
 * Turns an application's stored icon bytes into a Base64 string for the view model, and keeps a
 * null icon as null.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class ApplicationIconResolver: IValueResolver<Application, ApplicationWIthModifiersViewModel, string>
{
    public string Resolve(Application source, ApplicationWIthModifiersViewModel destination, string destMember, 
        ResolutionContext context)
    {
        return source.Icon == null ? null : Convert.ToBase64String(source.Icon);
    }
}
