/*
 * Configures AutoMapper for dashboards: a same-type copy, shaping for display, updates from the
 * create/change form, export and import views, and an admin query projection. For the form map,
 * the Application member is produced by DashboardApplicationResolver, which writes the submitted
 * flat graph configuration onto the dashboard's application.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.DashboardDTOs;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.AdminPageViewModels;

namespace ZaldeTec.Automapper;

public sealed class DashboardProfile : Profile
{
    public DashboardProfile()
    {
        // The same-type copy transfers only the plain fields; application, items and owner are not
        // copied.
        CreateMap<Dashboard, Dashboard>()
            .ForMember(dest => dest.Application, opt => opt.Ignore())
            .ForMember(dest => dest.Items, opt => opt.Ignore())
            .ForMember(dest => dest.Owner, opt => opt.Ignore());

        CreateMap<Dashboard, DashboardViewModel>()
            .ForMember(dest => dest.Icon, opt => opt.MapFrom(src => src.Icon != null ? Convert.ToBase64String(src.Icon) : null))
            .ForMember(dest => dest.HasBookmarks, opt => opt.MapFrom(src => src.FilterBookmarks == null ? false : src.FilterBookmarks.Any()));

        // Name, description, visibility and icon are read from the nested Element, and items are
        // left untouched.
        CreateMap<CreateOrChangeDashboardViewModel, Dashboard>()
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Element.Name))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Element.Description))
            .ForMember(dest => dest.IsPublic, opt => opt.MapFrom(src => src.Element.IsPublic))
            .ForMember(dest => dest.Icon, opt => opt.MapFrom(src => src.Element.Icon))
            .ForMember(dest => dest.Items, opt => opt.Ignore())
            .ForMember(dest => dest.Application, opt => opt.MapFrom<DashboardApplicationResolver>());

        // Bookmarks and item views are not filled by this map.
        CreateMap<Dashboard, DashboardExportView>()
            .ForMember(x => x.FilterBookmarks, opt => opt.Ignore())
            .ForMember(x => x.ItemViews, opt => opt.Ignore());
        // Id is ignored, so an imported dashboard does not take the key from the export.
        CreateMap<DashboardExportView, Dashboard>()
            .ForMember(dest => dest.FilterBookmarks, opt => opt.Ignore())
            .ForMember(dest => dest.Items, opt => opt.Ignore())
            .ForMember(x => x.Id, opt => opt.Ignore());

        // A projection is used only to build queries with ProjectTo, not for in-memory Map calls.
        CreateProjection<Dashboard, AdminDashboardRelatedDto>();
        CreateMap<AdminDashboardRelatedDto, AdminDashboardRelatedViewModel>();
    }
}

public sealed class DashboardApplicationResolver : IValueResolver<CreateOrChangeDashboardViewModel, Dashboard, Application?>
{
    /// <summary>
    /// If the destination already has an application, only its FlatGraphConfigs is replaced and its
    /// other fields are kept; otherwise a new application holding just that config is created. The
    /// same reference is returned and assigned back to the member.
    /// </summary>
    public Application? Resolve(CreateOrChangeDashboardViewModel source, Dashboard destination, Application? destMember, ResolutionContext context)
    {
        if (destination.Application != null) destination.Application.FlatGraphConfigs = source.ApplicationFlatGraphConfig;
        else destination.Application = new Application() { FlatGraphConfigs = source.ApplicationFlatGraphConfig };
        return destination.Application;
    }
}
