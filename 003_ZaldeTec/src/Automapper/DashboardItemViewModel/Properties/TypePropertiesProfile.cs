/*
 * Converts type properties to a generic data config item and back, so typed settings share the
 * same config item shape.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Automapper.DashboardItemViewModel.Properties;

public sealed class TypePropertiesProfile : Profile
{
    
    public TypePropertiesProfile()
    {
        CreateMap<TypeProperties, DataConfigItem>()
            .ConstructUsing(src => new DataConfigItem((Core.Enums.ConfigValueType)src.Type!, new()))
            .ForMember(des => des.Properties,
                opt => opt.MapFrom(src => src.Properties));

        
        // Unlike the forward map, Type here goes through AutoMapper's own conversion rather than
        // an explicit cast.
        CreateMap<DataConfigItem, TypeProperties>()
            .ForMember(des => des.Type,
                opt => opt.MapFrom(src => src.Type))
            .ForMember(des => des.Properties,
                opt => opt.MapFrom(src => src.Properties));
    }
}
