/*
 * Maps useful-link requests to UsefulLink entities and entities to responses, matching members by
 * name.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.UsefulLink;

namespace ZaldeTec.Automapper;

public sealed class UsefulLinkProfile : Profile
{
    public UsefulLinkProfile()
    {
        CreateMap<UsefulLinkRequest, UsefulLink>();
        CreateMap<UsefulLink, UsefulLinkResponse>();
    }
}
