/*
 * Maps between typed extra hints and ExtraHint in both directions, with FlatDataConfigs filled
 * from ExtraHintsValue.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;



public sealed class ExtraHintsProfile : Profile
{
    public ExtraHintsProfile()
    {
        // Other members pair up by matching names.
        CreateMap<TypedExtraHints, ExtraHint>()
            .ForMember(des => des.FlatDataConfigs, opt => opt.MapFrom(src => src.ExtraHintsValue))
            .ReverseMap();
    }
}
