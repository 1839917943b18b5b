/*
 * Registers same-type maps for data filter groups, their config items and item properties, so
 * AutoMapper can copy these objects.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Automapper;

public sealed class DataFilterGroupProfile : Profile
{
    public DataFilterGroupProfile()
    {
        // With this map registered, a Properties value is copied into a new object instead of
        // being shared by reference.
        CreateMap<DataConfigItemProperties, DataConfigItemProperties>();
        CreateMap<DataConfigItem, DataConfigItem>()
            .ForMember(dest => dest.Properties, opt => opt.MapFrom(src => src.Properties))
            .ForMember(dest => dest.Settings, opt => opt.MapFrom(src => src.Settings));
        CreateMap<DataFilterGroup, DataFilterGroup>()
            .ForMember(dest => dest.DataFilters, opt => opt.MapFrom(src => src.DataFilters));
    }
}
