/*
 * Registers maps from each dashboard item filter type to itself. Copying a DataFilterGroup maps
 * its DataFilters, and a DataConfigItem's Properties and Settings are mapped explicitly.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Automapper
{
    public sealed class DataFilterGroupProfile : Profile
    {
        public DataFilterGroupProfile()
        {
            // Because this type map exists, mapping Properties goes through AutoMapper and does
            // not just assign the same reference.
            CreateMap<DataConfigItemProperties, DataConfigItemProperties>();
            CreateMap<DataConfigItem, DataConfigItem>()
                .ForMember(dest => dest.Properties, opt => { opt.MapFrom(src => src.Properties); })
                .ForMember(dest => dest.Settings, opt => { opt.MapFrom(src => src.Settings); });
            CreateMap<DataFilterGroup, DataFilterGroup>()
                .ForMember(dest => dest.DataFilters, opt => { opt.MapFrom(src => src.DataFilters); });
        }
    }
}
