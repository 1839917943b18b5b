/*
 * Maps drill state properties onto a generic data config item whose value type is always String,
 * and registers the reverse map from the same configuration.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public sealed class AppliedDrillProfile : Profile
{
    public AppliedDrillProfile()
    {
        // The item is built with String and empty properties first, because the constructor needs
        // both. The Properties member is then overwritten from the source.
        CreateMap<DrillStateProperties, DataConfigItem>()
            .ConstructUsing(src => new DataConfigItem(ConfigValueType.String, new DataConfigItemProperties()))
            .ForMember(des => des.Properties,
                opt =>
                {
                    opt.MapFrom(src => src.Properties);
                })

            .ForMember(des => des.Type,
            opt =>
            {
                // Type comes from a constant rather than a source member, so every drill state
                // yields String whatever it holds.
                opt.MapFrom(src => ConfigValueType.String);
            })
            .ReverseMap();
    }
}
