/*
 * AutoMapper profile that converts dashboard items between the database entity, list and detail
 * view models, an older view model, and the export/import shape. Each entity-to-view map has a
 * matching reverse map. In both reverse maps, the integer GraphTypeId becomes the enum, and the
 * two nested resolvers decide VisualizationId. Export data is mapped into a new entity without its
 * Id and DashboardId, so the importing code must set those before saving.
 */
using AutoMapper;
using System.Text.Json;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Automapper;

public sealed class DashboardItemProfile : Profile
{
    public DashboardItemProfile()
    {
        CreateMap<DashboardItem, DashboardItemMainInfoViewModel>()
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Title));

        // The whole sequence is placed in Data, and each element goes through the DashboardItem to
        // DashboardItemMainInfoViewModel map above.
        CreateMap<IEnumerable<DashboardItem>, DashboardItemsListViewModel>()
            .ForMember(dest => dest.Data, opt => opt.MapFrom(src => src));

        // A null GraphType gives GraphTypeId 0. TypedDataConfig is ignored, so it keeps its
        // default unless the caller fills it after mapping.
        CreateMap<DashboardItem, DashboardItemViewModelTyped>()
            .ForMember(dest => dest.GraphTypeId, opt => opt.MapFrom(src => src.GraphType == null ? 0 : (int)src.GraphType))
            .ForMember(dest => dest.ParentId, opt => opt.MapFrom(src => src.ParentItemId))
            .ForMember(dest => dest.TypedDataConfig, opt => opt.Ignore())
            .ForMember(dest => dest.FlatGraphConfigs, opt => opt.MapFrom(src => src.FlatGraphConfigs));

        // The cast to GraphType does no range check, so any integer the client sends is stored as
        // an enum value. VisualizationId is set by the resolver, not copied directly.
        CreateMap<DashboardItemViewModelTyped, DashboardItem>()
            .ForMember(dest => dest.GraphType, opt => opt.MapFrom(src => (GraphType)src.GraphTypeId))
            .ForMember(dest => dest.DataConfigsTyped, opt => opt.MapFrom(src => src.TypedDataConfig))
            .ForMember(dest => dest.DataConfigsAdditionalTyped, opt => opt.MapFrom(src => src.TypedDataConfigAdditional))
            .ForMember(dest => dest.FlatGraphConfigs, opt => opt.MapFrom(src => src.FlatGraphConfigs))
            .ForMember(dest => dest.VisualizationId, opt => opt.MapFrom<DashboardItemVisualizationIdResolver>())
            .ForMember(dest => dest.ParentItemId, opt => opt.MapFrom(src => src.ParentId));

        // Id and DashboardId are left at their defaults so an imported item becomes a new row. The
        // caller must attach it to a dashboard. Only ParentId is renamed; the other members match
        // by name.
        CreateMap<DashboardItemExportView, DashboardItem>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.ParentItemId, opt => opt.MapFrom(src => src.ParentId))
            .ForMember(dest => dest.DashboardId, opt => opt.Ignore());

        // Only the parent link is renamed; the other members match by name.
        CreateMap<DashboardItem, DashboardItemExportView>()
            .ForMember(dest => dest.ParentId, opt => opt.MapFrom(src => src.ParentItemId));

        CreateMap<DashboardItem, DashboardItemMainInfoViewModel>()
            .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Title));

        CreateMap<IEnumerable<DashboardItem>, DashboardItemsListViewModel>()
            .ForMember(dest => dest.Data, opt => opt.MapFrom(src => src));

        // This is the older view model's counterpart of the typed map. DataConfigs is ignored here
        // in the same way TypedDataConfig is ignored above.
        CreateMap<DashboardItem, DashboardItemViewModelOld>()
            .ForMember(dest => dest.GraphTypeId, opt => opt.MapFrom(src => src.GraphType == null ? 0 : (int)src.GraphType))
            .ForMember(dest => dest.ParentId, opt => opt.MapFrom(src => src.ParentItemId))
            .ForMember(dest => dest.DataConfigs, opt => opt.Ignore());

        CreateMap<DashboardItemViewModelOld, DashboardItem>()
            .ForMember(dest => dest.GraphType, opt => opt.MapFrom(src => (GraphType)src.GraphTypeId))
            .ForMember(dest => dest.DataConfigsTyped, opt => opt.MapFrom(src => src.DataConfigs))
            .ForMember(dest => dest.DataConfigsAdditionalTyped, opt => opt.MapFrom(src => src.DataConfigAdditional))
            .ForMember(dest => dest.FlatGraphConfigs, opt => opt.MapFrom(src => src.FlatGraphConfigs))
            .ForMember(dest => dest.VisualizationId, opt => opt.MapFrom<DashboardItemOldVisualizationIdResolver>())
            .ForMember(dest => dest.ParentItemId, opt => opt.MapFrom(src => src.ParentId));
    }

    /// <summary>
    /// AutoMapper calls Resolve, and its return value is written to the entity's VisualizationId.
    /// </summary>
    public class DashboardItemVisualizationIdResolver : IValueResolver<DashboardItemViewModelTyped, DashboardItem, int?>
    {
        public int? Resolve(DashboardItemViewModelTyped source, DashboardItem destination, int? member, ResolutionContext context)
        {
            // Only JS items (js, jsTable) keep their visualization reference. For every other
            // type the stored value becomes null, whatever the client sent. The check compares the
            // raw number, so GraphTypeId must use the enum's own values.
            return source.GraphTypeId is (int)GraphType.js or (int)GraphType.jsTable
                ? source.VisualizationId
                : null;
        }
    }

    public class DashboardItemOldVisualizationIdResolver : IValueResolver<DashboardItemViewModelOld, DashboardItem, int?>
    {
        public int? Resolve(DashboardItemViewModelOld source, DashboardItem destination, int? member, ResolutionContext context)
        {
            // This applies the same rule as the typed resolver. For example, GraphTypeId 0 with
            // VisualizationId 7 stores null, while a js item keeps 7.
            return source.GraphTypeId is (int)GraphType.js or (int)GraphType.jsTable
                ? source.VisualizationId
                : null;
        }
    }
}
