/*
 * Configures AutoMapper maps that carry themes from user and admin requests through ThemeDTO to
 * the Theme entity, and from Theme out to the view model and the admin response. On each hop the
 * JSON members go through JsonSafeResolver, and ownership fields are computed by resolvers, not
 * copied from the source.
 */
using AutoMapper;
using ZaldeTec.Automapper.Resolvers;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.ViewModels.Theme;
using ZaldeTec.ViewModels.Theme.AdminPage;
using ZaldeTec.ViewModels.Theme.UserPage;

namespace ZaldeTec.Automapper;

public sealed class ThemeProfile : Profile
{
    public ThemeProfile()
    {
        // The entity keeps its configuration in FlatConfigs, and the view model exposes it as
        // Configs. IsOwner comes from ThemeOwnerIdResolver rather than from any source member.
        CreateMap<Theme, ThemeViewModel>()
            .ForMember(
                dest => dest.Configs,
                opt => opt.MapFrom(new JsonSafeResolver<Theme>(s => s.FlatConfigs))
            )
            .ForMember(
                dest => dest.Visualizations,
                opt => opt.MapFrom(new JsonSafeResolver<Theme>(s => s.Visualizations))
            )
            .ForMember(dest => dest.IsOwner, opt => opt.MapFrom<ThemeOwnerIdResolver>());

        // Name is trimmed on the way in, so "  Dark " is stored as "Dark". IsSystem is never taken
        // from a DTO. ReverseMap also registers the Theme-to-ThemeDTO direction.
        CreateMap<ThemeDTO, Theme>()
            .ForMember(
                dest => dest.FlatConfigs,
                opt => opt.MapFrom(new JsonSafeResolver<ThemeDTO>(s => s.Configs))
            )
            .ForMember(
                dest => dest.Visualizations,
                opt => opt.MapFrom(new JsonSafeResolver<ThemeDTO>(s => s.Visualizations))
            )
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Name.Trim()))
            .ForMember(dest => dest.IsSystem, opt => opt.Ignore())
            .ReverseMap();
        // Requests reach Theme only through ThemeDTO and its rules.
        // flat_configs replaces the obsolete configs; ThemeDTO.Configs is what the services store.
        CreateMap<UserThemeRequest, ThemeDTO>().ForMember(dest => dest.Configs, opt => opt.MapFrom(src => src.FlatConfigs ?? src.Configs));
        // Admin requests follow the same choice as user requests: FlatConfigs is used when it is
        // non-null, and Configs only when FlatConfigs is null.
        CreateMap<AdminThemeRequest, ThemeDTO>().ForMember(dest => dest.Configs, opt => opt.MapFrom(src => src.FlatConfigs ?? src.Configs));

        // Admin responses add owner details, and both IsOwner and OwnerName are filled by the
        // admin resolvers.
        CreateMap<Theme, ThemeAdminResponse>()
            .ForMember(
                dest => dest.Configs,
                opt => opt.MapFrom(new JsonSafeResolver<Theme>(s => s.FlatConfigs))
            )
            .ForMember(
                dest => dest.Visualizations,
                opt => opt.MapFrom(new JsonSafeResolver<Theme>(s => s.Visualizations))
            )
            .ForMember(dest => dest.OwnerName, opt => opt.MapFrom(x => x.OwnerId))
            .ForMember(dest => dest.IsOwner, opt => opt.MapFrom<ThemeOwnerIdResolverAdmin>())
            .ForMember(dest => dest.OwnerName, opt => opt.MapFrom<ThemeOwnerNameResolverAdmin>());
    }
}
