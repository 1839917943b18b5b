/*
 * Configures AutoMapper conversions for geo servers and their settings along one path: an incoming
 * request becomes a GeoServer and a GeoServerSetting, the setting plus its Server is flattened
 * into a DTO, and that DTO becomes either an admin or a regular view model. The self-maps let an
 * existing entity take new values while keeping some of its own fields.
 */
using System;
using AutoMapper;
using ZaldeTec.Automapper.Resolvers.GeoServerResolvers;
using ZaldeTec.Models.Enums.GeoServer;
using ZaldeTec.Models.GeoAnalytics;
using ZaldeTec.ViewModels.GeoServers;
using ZaldeTec.DTOs.GeoServersDTOs;
using ZaldeTec.DTOs.GeoServers;

namespace ZaldeTec.Automapper;

public sealed class GeoServerProfile : Profile
{
    public GeoServerProfile()
    {
        // When mapping onto an existing instance, the ignored audit and owner fields keep the
        // destination's values, so an update cannot change the owner or creation data.
        CreateMap<GeoServer, GeoServer>()
            .ForMember(dest => dest.DateCreated, opt => opt.Ignore())
            .ForMember(dest => dest.DateModified, opt => opt.Ignore())
            .ForMember(dest => dest.ModifiedBy, opt => opt.Ignore())
            .ForMember(dest => dest.OwnerId, opt => opt.Ignore())
            .ForMember(dest => dest.OwnerName, opt => opt.Ignore());
        
        // Owner and audit fields are left unset here and must be filled by the caller; Id is
        // mapped explicitly from the request.
        CreateMap<GeoServerRequest, GeoServer>()
            .ForMember(dest => dest.OwnerId, opt => opt.Ignore())
            .ForMember(dest => dest.OwnerName, opt => opt.Ignore())
            .ForMember(dest => dest.DateCreated, opt => opt.Ignore())
            .ForMember(dest => dest.DateModified, opt => opt.Ignore())
            .ForMember(dest => dest.ModifiedBy, opt => opt.Ignore())
            .ForMember(dest => dest.Id, opt => opt.MapFrom(x => x.Id));
        

        // Ignoring Id keeps the destination's key when settings are copied onto an existing
        // record.
        CreateMap<GeoServerSetting, GeoServerSetting>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());
        
        // Server is built from the whole request through the GeoServerRequest to GeoServer map
        // above, so it gets the same ignored fields. GeoServerId comes from the request Id, and
        // Password is produced by the resolver rather than copied.
        CreateMap<GeoServerRequest, GeoServerSetting>()
            .ForMember(dest => dest.Server, opt => opt.MapFrom(x => x))
            .ForMember(dest => dest.Url, opt => opt.MapFrom(x => x.Settings.Url))
            .ForMember(dest => dest.UseAuth, opt => opt.MapFrom(x => x.Settings.UseAuth))
            .ForMember(dest => dest.AuthType, opt => opt.MapFrom(x => x.Settings.AuthType))
            .ForMember(dest => dest.WebServiceType, opt =>opt.MapFrom(x => x.Settings.WebServiceType))
            .ForMember(dest => dest.Login, opt => opt.MapFrom(x => x.Settings.Login))
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.GeoServerId, opt => opt.MapFrom(x => x.Id))
            .ForMember(x => x.Password, s => s.MapFrom<GeoServerSettingEncryptPasswordResolver>());

        // Settings is filled from the same setting object through the map below, while the
        // server-level fields are read from the Server navigation property.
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

        // The nested Settings conversion relies on the GeoServerSettingDto to
        // AdminGeoServerSettingViewModel map at the end, and the other members match by name.
        CreateMap<GeoServerDto<GeoServerSettingDto>, AdminGeoServerViewModel<AdminGeoServerSettingViewModel>>();
        
        CreateMap<GeoServerDto<GeoServerSettingDto>, GeoServerViewModel<GeoServerSettingViewModel>>();

        CreateMap<GeoServerSettingDto, GeoServerSettingViewModel>()
            .ForMember(dest => dest.WebServiceType, opt => opt.MapFrom(x => x.WebServiceType));
        
        CreateMap<GeoServerSettingDto, AdminGeoServerSettingViewModel>()
            .ForMember(dest => dest.WebServiceType, opt => opt.MapFrom(x => x.WebServiceType));
    }
}
