/*
 * Defines AutoMapper maps that move dashboards between the entity, its view model, create or
 * change requests, admin DTOs and the export form. Requests keep their editable fields under
 * Element, so those fields are mapped explicitly onto the entity. DashboardApplicationResolver
 * writes the request's flat graph config into the target's Application. Every map onto Dashboard
 * ignores Items, so item collections are handled outside these maps.
 */
using System;
using System.Linq;
using AutoMapper;
using ZaldeTec.DTOs.DashboardDTOs;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.AdminPageViewModels;

namespace ZaldeTec.Automapper
{
    public sealed class DashboardProfile : Profile
    {
        public DashboardProfile()
        {
            // Copying one dashboard onto another leaves the target's Application and Items as they
            // were, so the copy does not replace those related objects.
            CreateMap<Dashboard, Dashboard>()
                .ForMember(dest => dest.Application, opt => { opt.Ignore(); })
                .ForMember(dest => dest.Items, opt => { opt.Ignore(); });

            // Icon bytes become a Base64 string, for example bytes 1, 2, 3 give "AQID", and a null
            // icon stays null. HasBookmarks is false both when FilterBookmarks is null and when it
            // is empty.
            CreateMap<Dashboard, DashboardViewModel>()
                .ForMember(dest => dest.Icon, opt => { opt.MapFrom(src => src.Icon != null ? Convert.ToBase64String(src.Icon) : null); })
                .ForMember(dest => dest.HasBookmarks, opt => { opt.MapFrom(src => src.FilterBookmarks == null ? false : src.FilterBookmarks.Any()); });

            // The resolver runs while Dashboard is being filled, so with an existing dashboard as
            // the target only its Application's graph config changes.
            CreateMap<CreateOrChangeDashboardViewModel, Dashboard>()
                .ForMember(dest => dest.Name, opt => { opt.MapFrom(src => src.Element.Name); })
                .ForMember(dest => dest.Description, opt => { opt.MapFrom(src => src.Element.Description); })
                .ForMember(dest => dest.IsPublic, opt => { opt.MapFrom(src => src.Element.IsPublic); })
                .ForMember(dest => dest.Icon, opt => { opt.MapFrom(src => src.Element.Icon); })
                .ForMember(dest => dest.Items, opt => { opt.Ignore(); })
                .ForMember(dest => dest.Application, opt => { opt.MapFrom<DashboardApplicationResolver>(); });

            // This map matches the one above, and it uses the resolver's overload for this request
            // type.
            CreateMap<CreateDashboardByAdminRequest, Dashboard>()
                .ForMember(dest => dest.Name, opt => { opt.MapFrom(src => src.Element.Name); })
                .ForMember(dest => dest.Description, opt => { opt.MapFrom(src => src.Element.Description); })
                .ForMember(dest => dest.IsPublic, opt => { opt.MapFrom(src => src.Element.IsPublic); })
                .ForMember(dest => dest.Icon, opt => { opt.MapFrom(src => src.Element.Icon); })
                .ForMember(dest => dest.Items, opt => { opt.Ignore(); })
                .ForMember(dest => dest.Application, opt => { opt.MapFrom<DashboardApplicationResolver>(); });

            // Bookmarks and item views are ignored here, so they keep their default values unless
            // other code fills them.
            CreateMap<Dashboard, DashboardExportView>()
                .ForMember(x => x.FilterBookmarks, opt => { opt.Ignore(); })
                .ForMember(x => x.ItemViews, opt => { opt.Ignore(); });

            // Id is ignored, so an imported dashboard keeps the target's Id and not the exported
            // one. Items and FilterBookmarks are also left alone.
            CreateMap<DashboardExportView, Dashboard>()
                .ForMember(dest => dest.Id, opt => { opt.Ignore(); })
                .ForMember(dest => dest.Items, opt => { opt.Ignore(); })
                .ForMember(dest => dest.FilterBookmarks, opt => { opt.Ignore(); });

            // A projection map works only with ProjectTo, for example in query translation, and
            // not with Mapper.Map.
            CreateProjection<Dashboard, AdminDashboardRelatedDto>();

            CreateMap<AdminDashboardRelatedDto, AdminDashboardRelatedViewModel>();
        }
    }

    public sealed class DashboardApplicationResolver : IValueResolver<CreateOrChangeDashboardViewModel, Dashboard, Application>, IValueResolver<CreateDashboardByAdminRequest, Dashboard, Application>
    {
        /// <summary>
        /// The resolver changes destination.Application in place and also returns it. An existing
        /// Application keeps its identity and its other properties, and only FlatGraphConfigs is
        /// replaced. When Application is null, a new one is created that holds just the config.
        /// </summary>
        public Application Resolve(CreateOrChangeDashboardViewModel source, Dashboard destination, Application destMember, ResolutionContext context)
        {
            if (destination.Application != null)
            {
                destination.Application.FlatGraphConfigs = source.ApplicationFlatGraphConfig;
            }
            else
            {
                destination.Application = new Application() { FlatGraphConfigs = source.ApplicationFlatGraphConfig };
            }

            return destination.Application;
        }

        /// <summary>
        /// This uses the same logic as the overload above, for admin create requests.
        /// </summary>
        public Application Resolve(CreateDashboardByAdminRequest source, Dashboard destination, Application destMember, ResolutionContext context)
        {
            if (destination.Application != null)
            {
                destination.Application.FlatGraphConfigs = source.ApplicationFlatGraphConfig;
            }
            else
            {
                destination.Application = new Application() { FlatGraphConfigs = source.ApplicationFlatGraphConfig };
            }

            return destination.Application;
        }
    }
}
