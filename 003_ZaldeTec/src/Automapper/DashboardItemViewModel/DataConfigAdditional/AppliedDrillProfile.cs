/*
 * Maps drill state properties onto a generic data config item and back, so a drill's properties
 * can be stored in the same shape as other config entries.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public sealed class AppliedDrillProfile : Profile
{
    public AppliedDrillProfile()
    {
        CreateMap<DrillStateProperties, DataConfigItem>()
            .ConstructUsing(src => new DataConfigItem(0, new()))
            .ForMember(des => des.Properties,
                opt => opt.MapFrom(src => src.Properties))
            .ForMember(des => des.Type,
                opt => opt.MapFrom(src => ConfigValueType.field))
            .ReverseMap();
    }
}
