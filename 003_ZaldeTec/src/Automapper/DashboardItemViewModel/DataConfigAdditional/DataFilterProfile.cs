/*
 * Registers AutoMapper maps that convert filter data between database entities, dashboard-item
 * serialization models and export views. Filter fields map both ways between DataFilters and
 * DataConfigItemProperties. A DataFilterProperties becomes a DataConfigItem and back, with the
 * type fixed to filter in both directions. Dimension filters map out to export views and back in.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional
{
    public sealed class DataFilterProfile : Profile
    {
        public DataFilterProfile()
        {
            // ReverseMap also creates the DataConfigItemProperties-to-DataFilters map, which the
            // DataConfigItem map below calls through ctx.Mapper.
            CreateMap<DataFilters, DataConfigItemProperties>()
                .ForMember(dest => dest.FilterCategory, opt => opt.MapFrom(src => src.FilterCategory))
                .ForMember(dest => dest.FilterType, opt => opt.MapFrom(src => src.FilterType))
                .ForMember(dest => dest.Values, opt => opt.MapFrom(src => src.Values))
                .ForMember(dest => dest.Join, opt => opt.MapFrom(src => src.Join))
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.Title, opt => opt.MapFrom(src => src.Title))
                .ReverseMap();

            // Type is always filter. Properties is filled after construction.
            CreateMap<DataFilterProperties, DataConfigItem>()
                .ForMember(des => des.Type, opt => opt.MapFrom(_ => ConfigValueType.filter))
                .ForMember(des => des.Properties, opt => opt.MapFrom(src => src.Properties))
                .ConstructUsing(src => new DataConfigItem(ConfigValueType.filter, new DataConfigItemProperties()));

            // The nested Map call goes through ctx.Mapper, so it uses this same configuration.
            // Type is always TypeDataConfigItemValue.filter, whatever the source's type is.
            CreateMap<DataConfigItem, DataFilterProperties>()
                .ConstructUsing((src, ctx) => new DataFilterProperties(ctx.Mapper.Map<DataFilters>(src.Properties)))
                .ForMember(dest => dest.Type, opt => opt.MapFrom(_ => TypeDataConfigItemValue.filter))
                .ForMember(dest => dest.Properties, opt => opt.MapFrom(src => src.Properties));

            CreateMap<DimensionFilter, DimensionFilterExportView>();

            // Id and DataSetField are left untouched by this map, so an imported filter does not
            // get them from the export view.
            CreateMap<DimensionFilterExportView, DimensionFilter>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.DataSetField, opt => opt.Ignore());
        }
    }
}
