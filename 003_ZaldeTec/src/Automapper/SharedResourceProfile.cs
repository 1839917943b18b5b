/*
 * Registers AutoMapper maps that turn a modify request into the entity and the entity into
 * response and view models, storing the date limit in UTC and showing it in local time.
 */
using System;
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.SharedResource;

namespace ZaldeTec.Automapper
{
    // The key class ZaldeTec.SharedResource (localisation) would hide the entity here.
    using SharedResource = ZaldeTec.Database.Entities.SharedResource;

    /// <summary>
    /// Mapping for the shared resource
    /// </summary>
    public sealed class SharedResourceProfile : Profile
    {
        public SharedResourceProfile()
        {
            CreateMap<ModifySharedResourceRequestViewModel, SharedResource>()
                .ForMember(dest => dest.ResourceType, opt => opt.MapFrom((src, dest) =>
                {
                    // A set DashboardId wins; without one, the resource is typed as a dashboard
                    // item whatever else the request holds.
                    if (src.DashboardId.HasValue)
                        return ResourceType.Dashboard;

                    return ResourceType.DashboardItem;
                }))
                .ForMember(dest => dest.DateLimit, opt => opt.MapFrom(src => src.DateLimit == null ? (DateTime?)null : ((DateTime)src.DateLimit).ToUniversalTime()));

            CreateMap<SharedResource, ModifySharedResourceResponseViewModel>();

            // The stored IsEnabled flag is ignored for date-limited resources: they show as
            // enabled only while the stored UTC limit is not before UtcNow, so a limit one hour
            // ago yields false.
            CreateMap<SharedResource, SharedResourceViewModel>()
                .ForMember(dest => dest.DateLimit, opt => opt.MapFrom(src => src.DateLimit == null ? (DateTime?)null : ((DateTime)src.DateLimit).ToLocalTime()))
                .ForMember(dest => dest.DashboardItemName, opt => opt.MapFrom(src => src.DashboardItem.Title))
                .ForMember(dest => dest.GraphType, opt => opt.MapFrom(src => src.DashboardItem.GraphType))
                .ForMember(dest => dest.IsEnabled, opt => opt.MapFrom(src => src.IsDateLimited ? src.DateLimit >= DateTime.UtcNow : src.IsEnabled));
        }
    }
}
