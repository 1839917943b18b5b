/*
 * Registers AutoMapper maps that turn a dashboard filter serialization type into item properties,
 * wrap filter properties in a complex-config item, and convert dimension filters to and from their
 * export view. All maps are declared in the constructor.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Models;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public sealed class DataFilterProfile : Profile
{
    public DataFilterProfile()
    {
        CreateMap<Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.DataFilters, DataConfigItemProperties>()
            .ForMember(dest => dest.FilterCategory, opt => opt.MapFrom(src => src.FilterCategory))
            .ForMember(dest => dest.FilterType, opt => opt.MapFrom(src => src.FilterType))
            .ForMember(dest => dest.Values, opt => opt.MapFrom(src => src.Values))
            .ForMember(dest => dest.Join, opt => opt.MapFrom(src => src.Join))
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.Title, opt => opt.MapFrom(src => src.Title));

        // The item is built with ComplexConfig and empty properties, then Type is forced to
        // ComplexConfig whatever the source holds, and Properties is replaced by the mapped source
        // properties.
        CreateMap<DataFilterProperties, DataConfigItem>()
            .ForMember(des => des.Type, opt => opt.MapFrom(src => ConfigValueType.ComplexConfig))
            .ForMember(des => des.Properties, opt => opt.MapFrom(src => src.Properties))
            .ConstructUsing(src => new DataConfigItem(ConfigValueType.ComplexConfig, new DataConfigItemProperties()));

        // Members are matched by name only.
        CreateMap<DimensionFilter, DimensionFilterExportView>();

        // Id and DataSetField are ignored, so mapping an export view back leaves both unset by
        // this map.
        CreateMap<DimensionFilterExportView, DimensionFilter>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.DataSetField, opt => opt.Ignore());
    }
}
