/*
 * Maps restrictions between the entity, request and response shapes, exposing the application's
 * ExternalId as ApplicationId. It also maps security filters to and from data config item
 * properties.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Restrictions;


namespace ZaldeTec.Automapper
{
    public sealed class RestrictionProfile : Profile
    {
        public RestrictionProfile()
        {
            // The two one-way maps together let filters convert in both directions, matching
            // members by name.
            CreateMap<SecurityFilter, DataConfigItemProperties>();
            CreateMap<DataConfigItemProperties, SecurityFilter>();

            // ForPath writes the incoming id into the nested Application's ExternalId instead of a
            // top-level member.
            CreateMap<RestrictionRequestViewModel, Restriction>()
                .ForPath(
                    dest => dest.Application.ExternalId,
                    opt => opt.MapFrom(src => src.ApplicationId));

            // Responses report the application's external id, not its internal key.
            CreateMap<Restriction, RestrictionResponseViewModel>()
                .ForMember(
                    dest => dest.ApplicationId,
                    opt => opt.MapFrom(src => src.Application.ExternalId));

            // The extended view also takes names and the directory id from Application and its
            // Directory. Those fields are filled only when both navigations are loaded.
            CreateMap<Restriction, RestrictionExtendedResponseViewModel>()
                .ForMember(
                    dest => dest.ApplicationName,
                    opt => opt.MapFrom(src => src.Application.Name))
                .ForMember(
                    dest => dest.DirectoryId,
                    opt => opt.MapFrom(src => src.Application.DirectoryId))
                .ForMember(
                    dest => dest.DirectoryName,
                    opt => opt.MapFrom(src => src.Application.Directory.Name))
                .ForMember(
                    dest => dest.ApplicationId,
                    opt => opt.MapFrom(src => src.Application.ExternalId));
        }
    }
}
