/*
 * Registers the AutoMapper maps that turn Application entities into DTOs, admin and tree view
 * models, and export views, plus a self-map for copying one Application onto another. Maps that
 * start from entities encode the byte-array Icon as a base64 string. Maps that take a KeyValuePair
 * join an application with a string and place that string in AccessModifiers.Self. The
 * CreateProjection entries are meant for query projection rather than in-memory mapping.
 */
using AutoMapper;
using ZaldeTec.Automapper.Resolvers;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Automapper;

/// <summary>
/// All maps are registered in the constructor, so they exist once AutoMapper builds this profile.
/// </summary>
public sealed class ApplicationProfile : Profile
{
    public ApplicationProfile()
    {
        // Copies one Application's fields onto another while leaving the target's Id, directory
        // placement and Dashboards as they were, so a copy neither re-keys nor moves the target.
        CreateMap<Application, Application>()
            .ForMember(d => d.Id, opt => opt.Ignore())
            .ForMember(d => d.DirectoryId, opt => opt.Ignore())
            .ForMember(d => d.Directory, opt => opt.Ignore())
            .ForMember(d => d.Dashboards, opt => opt.Ignore());

        // OwnerName is left unset by this map. A null Icon stays null, because
        // Convert.ToBase64String would throw on null.
        CreateMap<Application, ApplicationDto>()
            .ForMember(a => a.OwnerName, opt => opt.Ignore())
            .ForMember(x => x.Icon, opt => opt.MapFrom(x => x.Icon == null ? null : Convert.ToBase64String(x.Icon)));

        // Icon is copied unchanged because the DTO already holds it as base64 text. For example, a
        // pair (dto, "Read") yields AccessModifiers.Self == "Read".
        CreateMap<KeyValuePair<ApplicationDto, string>, ApplicationWIthModifiersViewModel>()
            .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(src => src.Key.OwnerId))
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Key.Id))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Key.Name))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Key.Description))
            .ForMember(dest => dest.OriginalId, opt => opt.MapFrom(src => src.Key.OriginalId))
            .ForMember(dest => dest.DateCreated, opt => opt.MapFrom(src => src.Key.DateCreated))
            .ForMember(dest => dest.DateModified, opt => opt.MapFrom(src => src.Key.DateModified))
            .ForMember(dest => dest.Icon, s => s.MapFrom(o => o.Key.Icon))
            .ForMember(dest => dest.AccessModifiers, o => o.MapFrom(s => new ResourceModifierViewModel { Self = s.Value }));

        // Icon comes from ApplicationIconResolver rather than by name. ReverseMap also registers
        // the view-model-to-entity direction.
        CreateMap<Application, ApplicationWIthModifiersViewModel>()
            .ForMember(x => x.Icon, s => s.MapFrom<ApplicationIconResolver>())
            .ReverseMap();

        // Works like the DTO pair map, but OriginalId is read from the entity's OriginalExternalId
        // and the raw Icon bytes are encoded here.
        CreateMap<KeyValuePair<Application, string>, ApplicationWIthModifiersViewModel>()
            .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(src => src.Key.OwnerId))
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Key.Id))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Key.Name))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Key.Description))
            .ForMember(dest => dest.OriginalId, opt => opt.MapFrom(src => src.Key.OriginalExternalId))
            .ForMember(dest => dest.DateCreated, opt => opt.MapFrom(src => src.Key.DateCreated))
            .ForMember(dest => dest.DateModified, opt => opt.MapFrom(src => src.Key.DateModified))
            .ForMember(dest => dest.Icon, s => s.MapFrom(o => o.Key.Icon != null ? Convert.ToBase64String(o.Key.Icon) : null))
            .ForMember(dest => dest.AccessModifiers, o => o.MapFrom(s => new ResourceModifierViewModel { Self = s.Value }));

        // IsPersonal is true only for DirectoryType.Personal. Every other directory type gives
        // false.
        CreateMap<Directory, ApplicationTreeViewModel>()
            .ForMember(dest => dest.DirectoryId, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.IsPersonal, opt => opt.MapFrom(src => src.DirectoryType == DirectoryType.Personal));

        // The truncated view's Id is the application's ExternalId, not its internal Id.
        CreateMap<Application, ApplicationTrunc>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.ExternalId));

        // All three directory fields are read through the Directory navigation.
        CreateMap<Application, AdminPageApplicationViewModel>()
            .ForMember(dest => dest.IsDirectoryPersonal, opt => opt.MapFrom(src => src.Directory.DirectoryType == DirectoryType.Personal))
            .ForMember(dest => dest.DirectoryName, opt => opt.MapFrom(src => src.Directory.Name))
            .ForMember(dest => dest.DirectoryOwnerId, opt => opt.MapFrom(src => src.Directory.OwnerId));

        // OwnerName comes from the paired user's UserName. DirectoryOwnerId has no explicit
        // mapping here, unlike the single-entity map.
        CreateMap<(Application Application, ZaldeTecUser Owner), AdminPageApplicationViewModel>()
            .ForMember(dest => dest.IsDirectoryPersonal, opt => opt.MapFrom(src => src.Application.Directory.DirectoryType == DirectoryType.Personal))
            .ForMember(dest => dest.DirectoryName, opt => opt.MapFrom(src => src.Application.Directory.Name))
            .ForMember(dest => dest.OwnerName, opt => opt.MapFrom(src => src.Owner.UserName));

        // A projection is meant to be turned into a query expression, for example by ProjectTo. It
        // is not meant for an in-memory Map call.
        CreateProjection<Application, AdminPageApplicationDto>()
            .ForMember(dest => dest.IsDirectoryPersonal, opt => opt.MapFrom(src => src.Directory.DirectoryType == DirectoryType.Personal))
            .ForMember(dest => dest.DirectoryName, opt => opt.MapFrom(src => src.Directory.Name))
            .ForMember(dest => dest.DirectoryOwnerId, opt => opt.MapFrom(src => src.Directory.OwnerId));


        CreateProjection<Application, AdminApplicationRelatedDto>();

        // Member names match, so no explicit configuration is needed.
        CreateMap<AdminPageApplicationDto, AdminPageApplicationViewModel>();

        CreateMap<AdminApplicationRelatedDto, AdminApplicationRelatedViewModel>();

        // export
        CreateMap<Application, ApplicationExportView>()
            .ForMember(x => x.DatasourceId, opt => opt.Ignore())
            .ForMember(x => x.FilterBookmarks, opt => opt.Ignore())
            .ForMember(x => x.DashboardViews, opt => opt.Ignore());

        // ReverseMap lets export settings map back into ApplicationViewSettings as well.
        CreateMap<ApplicationViewSettings, ApplicationViewSettingsExportView>()
            .ReverseMap();
        
        CreateMap<ModelRelationshipRaw, ModelRelationshipExportView>();

        // Relies entirely on matching member names.
        CreateMap<Application, ModelApplication>();
    }
}
