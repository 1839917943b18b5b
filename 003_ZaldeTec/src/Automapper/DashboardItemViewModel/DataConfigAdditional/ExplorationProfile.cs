/*
 * Registers two-way AutoMapper maps between the serialization-side exploration types and their
 * database models, so one profile converts in either direction. Each pair relies on AutoMapper
 * matching members by name.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Models.ExplorationConfigs;
using CoreConfigs = ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using DbConfigs = ZaldeTec.Database.Models.ExplorationConfigs;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public sealed class ExplorationProfile : Profile
{
    public ExplorationProfile()
    {
        CreateMap<ExplorationSettings, DataConfigItemSettings>()
            .ReverseMap();

        // The aliases are needed because both namespaces declare types with these names. The core
        // type is the forward source and the database type the destination; ReverseMap adds the
        // opposite map.
        CreateMap<CoreConfigs.ExplorationConfigItemData, DbConfigs.ExplorationConfigItemData>()
            .ReverseMap();

        CreateMap<CoreConfigs.ExplorationConfigItem, DbConfigs.ExplorationConfigItem>()
            .ReverseMap();

        CreateMap<TypedExploration, Exploration>()
            .ReverseMap();
    }
}
