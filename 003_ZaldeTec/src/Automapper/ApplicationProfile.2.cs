/*
 * Registers the AutoMapper maps that turn application entities, directories and admin-page query
 * results into DTOs, view models and export views, plus a self-map for copying one application
 * onto another. Several maps encode byte-array icons as Base64 strings. Maps keyed by a
 * KeyValuePair take its string value as the access modifier.
 */
using System;
using System.Collections.Generic;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using AutoMapper;

namespace ZaldeTec.Automapper;

public sealed class ApplicationProfile : Profile
{
    public ApplicationProfile()
    {
        // Ignoring Id, DirectoryId, Directory and Dashboards lets an application be copied onto an
        // existing entity while that entity keeps its key, its folder placement and its
        // dashboards.
        CreateMap<ZaldeTec.Models.Application, ZaldeTec.Models.Application>()
            .ForMember(d => d.Id, opt => { opt.Ignore(); })
            .ForMember(d => d.DirectoryId, opt => { opt.Ignore(); })
            .ForMember(d => d.Directory, opt => { opt.Ignore(); })
            .ForMember(d => d.Dashboards, opt => { opt.Ignore(); });
            
        // OwnerName is left for the caller to fill. The null check matters because
        // Convert.ToBase64String throws on null; for example, icon bytes {1,2,3} become "AQID".
        CreateMap<ZaldeTec.Models.Application, ApplicationDto>()
            .ForMember(a => a.OwnerName, opt => { opt.Ignore(); })
            .ForMember(x => x.Icon, opt => opt.MapFrom(x => x.Icon == null ? null : Convert.ToBase64String(x.Icon)));

        // The DTO icon is already a string, so it is copied unchanged. The pair's Value becomes
        // ResourceModifierViewModel.Self.
        CreateMap<KeyValuePair<ApplicationDto, string>, ApplicationWIthModifiersViewModel>()
            .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(src => src.Key.OwnerId))
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Key.Id))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Key.Name))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Key.Description))
            .ForMember(dest => dest.OriginalId, opt => opt.MapFrom(src => src.Key.OriginalId))
            .ForMember(dest => dest.DateCreated, opt => opt.MapFrom(src => src.Key.DateCreated))
            .ForMember(dest => dest.DateModified, opt => opt.MapFrom(src => src.Key.DateModified))
            .ForMember(dest => dest.Icon, opt => opt.MapFrom(src => src.Key.Icon))
            .ForMember(dest => dest.AccessModifiers, opt => opt.MapFrom(o => new ResourceModifierViewModel { Self = o.Value }));
        
        // The icon comes from a custom resolver. ReverseMap also registers the
        // view-model-to-entity direction, so the view model can be mapped back onto an entity.
        CreateMap<ZaldeTec.Models.Application, ApplicationWIthModifiersViewModel>().ForMember(x => x.Icon,
            s => s.MapFrom<Resolvers.ApplicationIconResolver>()).ReverseMap();

        // Unlike the DTO pair map, OriginalId here is read from OriginalExternalId, and the raw
        // icon bytes are encoded at this point.
        CreateMap<KeyValuePair<ZaldeTec.Models.Application, string>, ApplicationWIthModifiersViewModel>()
            .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(src => src.Key.OwnerId))
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Key.Id))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Key.Name))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Key.Description))
            .ForMember(dest => dest.OriginalId, opt => opt.MapFrom(src => src.Key.OriginalExternalId))
            .ForMember(dest => dest.DateCreated, opt => opt.MapFrom(src => src.Key.DateCreated))
            .ForMember(dest => dest.DateModified, opt => opt.MapFrom(src => src.Key.DateModified))
            .ForMember(dest => dest.Icon, opt => opt.MapFrom(o => o.Key.Icon != null ? Convert.ToBase64String(o.Key.Icon) : null))
            .ForMember(dest => dest.AccessModifiers, opt => opt.MapFrom(o => new ResourceModifierViewModel { Self = o.Value }));

        // IsPersonal is true only for DirectoryType.Personal; any other directory type yields
        // false.
        CreateMap<ZaldeTec.Models.Directory, ApplicationTreeViewModel>()
            .ForMember(dest => dest.DirectoryId, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.IsPersonal, opt => opt.MapFrom(src => src.DirectoryType == DirectoryType.Personal));

        // The truncated view exposes ExternalId as its Id, not the internal key.
        CreateMap<ZaldeTec.Models.Application, ApplicationTrunc>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.ExternalId));

        // The three directory fields are read through the Directory navigation, so it must be
        // loaded for them to carry values.
        CreateMap<ZaldeTec.Models.Application, AdminPageApplicationViewModel>()
            .ForMember(dest => dest.IsDirectoryPersonal, opt => opt.MapFrom(src => src.Directory.DirectoryType == DirectoryType.Personal))
            .ForMember(dest => dest.DirectoryName, opt => opt.MapFrom(src => src.Directory.Name))
            .ForMember(dest => dest.DirectoryOwnerId, opt => opt.MapFrom(src => src.Directory.OwnerId));

        // The tuple pairs an application with a user; the user's UserName supplies OwnerName.
        CreateMap<(ZaldeTec.Models.Application, ZaldeTecUser), AdminPageApplicationViewModel>()
            .ForMember(dest => dest.IsDirectoryPersonal, opt => opt.MapFrom(src => src.Item1.Directory.DirectoryType == DirectoryType.Personal))
            .ForMember(dest => dest.DirectoryName, opt => opt.MapFrom(src => src.Item1.Directory.Name))
            .ForMember(dest => dest.OwnerName, opt => opt.MapFrom(src => src.Item2.UserName));

        // CreateProjection registers a map usable only with ProjectTo, where these expressions are
        // translated into the query instead of running in memory.
        CreateProjection<ZaldeTec.Models.Application, AdminPageApplicationDto>()
            .ForMember(dest => dest.IsDirectoryPersonal, opt => opt.MapFrom(src => src.Directory.DirectoryType == DirectoryType.Personal))
            .ForMember(dest => dest.DirectoryName, opt => opt.MapFrom(src => src.Directory.Name))
            .ForMember(dest => dest.DirectoryOwnerId, opt => opt.MapFrom(src => src.Directory.OwnerId));
            
            
        CreateProjection<ZaldeTec.Models.Application, AdminApplicationRelatedDto>();
        
        // These maps turn the projected DTOs into view models by matching member names.
        CreateMap<AdminPageApplicationDto, AdminPageApplicationViewModel>();
        CreateMap<AdminApplicationRelatedDto, AdminApplicationRelatedViewModel>();

        
        // DatasourceId, FilterBookmarks and DashboardViews are ignored here and must be filled by
        // the export code itself.
        CreateMap<ZaldeTec.Models.Application, ApplicationExportView>()
            .ForMember(x => x.DatasourceId, opt => opt.Ignore())
            .ForMember(x=>x.FilterBookmarks, opt => opt.Ignore())
            .ForMember(x=>x.DashboardViews, opt => opt.Ignore());

        // ReverseMap also allows exported view settings to be mapped back into the model type.
        CreateMap<ZaldeTec.Models.GraphConfigs.ApplicationViewSettings, ApplicationViewSettingsExportView>().ReverseMap();
        CreateMap<ZaldeTec.Models.ModelRelationships.ModelRelationshipRaw, ModelRelationshipExportView>();
    }
}
