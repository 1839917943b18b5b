/*
 * Registers a two-way AutoMapper map between TypedExtraHints and ExtraHint.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public sealed class ExtraHintsProfile : Profile
{
    public ExtraHintsProfile()
    {
        // ExtraHintsValue feeds FlatDataConfigs, and ReverseMap carries it back.
        CreateMap<TypedExtraHints, ExtraHint>()
            .ForMember(des => des.FlatDataConfigs, opt => opt.MapFrom(src => src.ExtraHintsValue))
            .ReverseMap();
    }
}
