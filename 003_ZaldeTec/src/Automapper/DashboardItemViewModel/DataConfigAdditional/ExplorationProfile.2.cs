/*
 * Registers two-way AutoMapper maps between the Core dashboard-item exploration models and the
 * ExplorationConfigs serialization models, matching members by name. ReverseMap adds each opposite
 * direction.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.SerializationTypes.ExplorationConfigs;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public sealed class ExplorationProfile : Profile
{
    public ExplorationProfile()
    {
        CreateMap<ExplorationSettings, DataConfigItemSettings>().ReverseMap();
        // Both imported namespaces declare these type names, so they are fully qualified to avoid
        // an ambiguous-reference error.
        CreateMap<ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ExplorationConfigItemData, ZaldeTec.SerializationTypes.ExplorationConfigs.ExplorationConfigItemData>()
            .ReverseMap();
        CreateMap<ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ExplorationConfigItem, ZaldeTec.SerializationTypes.ExplorationConfigs.ExplorationConfigItem>()
            .ReverseMap();
        CreateMap<TypedExploration, Exploration>().ReverseMap();
    }
}
