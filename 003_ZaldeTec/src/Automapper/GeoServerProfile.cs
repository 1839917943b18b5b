/*
 * Registers AutoMapper maps that carry GeoServer data in both directions. Incoming requests become
 * GeoServer and GeoServerSetting entities, with the password taken from a custom resolver. Stored
 * settings are flattened into a DTO that combines the parent server's fields with the settings
 * themselves. That DTO is then mapped to either an admin or a regular view model. The
 * entity-to-itself maps copy values between instances of the same type while leaving selected
 * fields untouched.
 */
using AutoMapper;
using ZaldeTec.Automapper.Resolvers.GeoServerResolvers;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.DTOs.GeoServers;
using ZaldeTec.DTOs.GeoServersDTOs;
using ZaldeTec.ViewModels.GeoServers;

namespace ZaldeTec.Automapper
{
    public sealed class GeoServerProfile : Profile
    {
        /// <summary>
        /// Provides a AutoMapper profile for mapping between MVC models and server-side DTOs or entities
        /// for Geoserver administration.
        /// </summary>
        public GeoServerProfile()
        {
            // When mapping onto an existing server, the ignored members keep their destination
            // values, so creation and modification data and ownership are not overwritten by the
            // source.
            CreateMap<GeoServer, GeoServer>()
                .ForMember(dest => dest.DateCreated, opt => opt.Ignore())
                .ForMember(dest => dest.DateModified, opt => opt.Ignore())
                .ForMember(dest => dest.ModifiedBy, opt => opt.Ignore())
                .ForMember(dest => dest.OwnerId, opt => opt.Ignore())
                .ForMember(dest => dest.OwnerName, opt => opt.Ignore());

            // Owner and audit members are ignored, so they stay at their defaults on a new entity
            // and unchanged on an existing one.
            CreateMap<GeoServerRequest, GeoServer>()
                .ForMember(dest => dest.OwnerId, opt => opt.Ignore())
                .ForMember(dest => dest.OwnerName, opt => opt.Ignore())
                .ForMember(dest => dest.DateCreated, opt => opt.Ignore())
                .ForMember(dest => dest.DateModified, opt => opt.Ignore())
                .ForMember(dest => dest.ModifiedBy, opt => opt.Ignore())
                .ForMember(dest => dest.Id, opt => opt.MapFrom(x => x.Id));

            // Ignoring Id keeps the destination setting's own key when values are copied onto it.
            CreateMap<GeoServerSetting, GeoServerSetting>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());

            // Server is built from the whole request through the request-to-server map, and
            // GeoServerId takes the request's Id. The setting's own Id is ignored, and the other
            // fields are read from the nested Settings object.
            CreateMap<GeoServerRequest, GeoServerSetting>()
                .ForMember(dest => dest.Server, opt => opt.MapFrom(x => x))
                .ForMember(dest => dest.Url, opt => opt.MapFrom(x => x.Settings.Url))
                .ForMember(dest => dest.UseAuth, opt => opt.MapFrom(x => x.Settings.UseAuth))
                .ForMember(dest => dest.AuthType, opt => opt.MapFrom(x => x.Settings.AuthType))
                .ForMember(dest => dest.WebServiceType, opt => opt.MapFrom(x => x.Settings.WebServiceType))
                .ForMember(dest => dest.Login, opt => opt.MapFrom(x => x.Settings.Login))
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.GeoServerId, opt => opt.MapFrom(x => x.Id))
                .ForMember(x => x.Password, s => s.MapFrom<GeoServerSettingEncryptPasswordResolver>());

            // The setting is the source root, so the server fields are read through its Server
            // reference. Settings is filled from the same object via the setting-to-DTO map.
            CreateMap<GeoServerSetting, GeoServerDto<GeoServerSettingDto>>()
                .ForMember(x => x.Settings, s => s.MapFrom(s => s))
                .ForMember(dest => dest.Id, opt => opt.MapFrom(x => x.Server.Id))
                .ForMember(dest => dest.Name, opt => opt.MapFrom(x => x.Server.Name))
                .ForMember(dest => dest.Description, opt => opt.MapFrom(x => x.Server.Description))
                .ForMember(dest => dest.Type, opt => opt.MapFrom(x => x.Server.Type))
                .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(x => x.Server.OwnerId))
                .ForMember(dest => dest.OwnerName, opt => opt.MapFrom(x => x.Server.OwnerName))
                .ForMember(dest => dest.ModifiedBy, opt => opt.MapFrom(x => x.Server.ModifiedBy))
                .ForMember(dest => dest.DateModified, opt => opt.MapFrom(x => x.Server.DateModified))
                .ForMember(dest => dest.DateCreated, opt => opt.MapFrom(x => x.Server.DateCreated));

            CreateMap<GeoServerSetting, GeoServerSettingDto>()
                .ForMember(dest => dest.WebServiceType, opt => opt.MapFrom(x => x.WebServiceType));

            // The nested Settings member is converted with the DTO-to-admin-setting map.
            CreateMap<GeoServerDto<GeoServerSettingDto>, AdminGeoServerViewModel<AdminGeoServerSettingViewModel>>();

            // The nested Settings member is converted with the DTO-to-setting-view-model map.
            CreateMap<GeoServerDto<GeoServerSettingDto>, GeoServerViewModel<GeoServerSettingViewModel>>();

            CreateMap<GeoServerSettingDto, GeoServerSettingViewModel>()
                .ForMember(dest => dest.WebServiceType, opt => opt.MapFrom(x => x.WebServiceType));

            CreateMap<GeoServerSettingDto, AdminGeoServerSettingViewModel>()
                .ForMember(dest => dest.WebServiceType, opt => opt.MapFrom(x => x.WebServiceType));
        }
    }
}
