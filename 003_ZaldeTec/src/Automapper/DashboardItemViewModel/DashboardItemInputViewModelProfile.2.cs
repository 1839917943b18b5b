/*
 * AutoMapper profile that converts dashboard item configuration between view-model types and
 * serialization types. For `OutPutDataConfigAdditional` it registers a map in each direction. In
 * those maps each collection member is copied only when the source holds at least one entry;
 * otherwise the destination member is left unassigned. A base map from `TypedDataConfigAdditional`
 * supplies the remaining members to the derived map through `Include`, and `ReverseMap` adds its
 * opposite direction. The last map turns a typed dashboard item input view model into the old
 * shape, and its nested members are converted through the maps registered before it.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.ViewModels.Dashboard.Item;
using DashboardItemDataConfig = ZaldeTec.SerializationTypes.DashboardItem.DataConfig;
using DashboardItemDataConfigAdditional = ZaldeTec.SerializationTypes.DashboardItem.DataConfigAdditional;
using NewDashboardItemDataConfigItem = ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem;

namespace ZaldeTec.Automapper.DashboardItemViewModel;

public sealed class DashboardItemInputViewModelProfile : Profile
{
    /// <summary>
    /// AutoMapper runs this constructor when the profile is added to a mapper configuration, so
    /// every map declared here is registered once, at configuration time.
    /// </summary>
    public DashboardItemInputViewModelProfile()
    {
        // OUTPUT: ViewModel -> Serialization
        CreateMap<OutPutDataConfigAdditional, DashboardItemDataConfigAdditional>()
            .ForMember(dest => dest.Uploads, opt =>
            {
                // When a Condition returns false, AutoMapper skips the member, and the destination
                // keeps its existing value. A null list and an empty list are therefore handled
                // alike: with zero uploads, `dest.Uploads` stays at whatever the destination
                // object was created or passed in with.
                opt.Condition(src => src.Uploads is not null && src.Uploads.Any());
                opt.MapFrom(src => src.Uploads);
            })
            .ForMember(dest => dest.CustomValuesConfig, opt =>
            {
                opt.Condition(src => src.CustomValuesConfig is not null && src.CustomValuesConfig.Any());
                opt.MapFrom(src => src.CustomValuesConfig);
            })
            .ForMember(dest => dest.FlatDataSort, opt =>
            {
                opt.Condition(src => src.FlatDataSort is not null && src.FlatDataSort.Any());
                opt.MapFrom(src => src.FlatDataSort);
            })
            .ForMember(dest => dest.DataFilters, opt =>
            {
                opt.Condition(src => src.DataFilters is not null && src.DataFilters.Any());
                opt.MapFrom(src => src.DataFilters);
            })
            .ForMember(dest => dest.DataSort, opt =>
            {
                // The source name `DataSortList` differs from the destination name `DataSort`, so
                // the explicit MapFrom is what links them; convention matching would not pair
                // them.
                opt.Condition(src => src.DataSortList is not null && src.DataSortList.Any());
                opt.MapFrom(src => src.DataSortList);
            })
            .ForMember(dest => dest.VariableOverrides, opt =>
            {
                opt.Condition(src => src.VariableOverrides is not null && src.VariableOverrides.Any());
                opt.MapFrom(src => src.VariableOverrides);
            })
            .ForMember(dest => dest.AppliedDrill, opt =>
            {
                opt.Condition(src => src.AppliedDrill is not null && src.AppliedDrill.Any());
                opt.MapFrom(src => src.AppliedDrill);
            })
            .ForMember(dest => dest.CardSort, opt =>
            {
                opt.Condition(src => src.CardSort is not null && src.CardSort.Any());
                opt.MapFrom(src => src.CardSort);
            })
            .ForMember(dest => dest.GeoLayers, opt =>
            {
                opt.Condition(src => src.GeoLayers is not null && src.GeoLayers.Any());
                opt.MapFrom(src => src.GeoLayers);
            })
            .ForMember(dest => dest.ExplorationConfigs, opt =>
            {
                // Only null is checked here, so an exploration config object with empty inner
                // lists is still copied across in this direction.
                opt.Condition(src => src.TypedExplorationConfigs != null);
                opt.MapFrom(src => src.TypedExplorationConfigs);
            })
            .ForMember(dest => dest.ConditionalFormatViewModels, opt =>
            {
                opt.Condition(src => src.ConditionalFormatViewModels is not null && src.ConditionalFormatViewModels.Any());
                opt.MapFrom(src => src.ConditionalFormatViewModels);
            });

        // Serialization -> ViewModel
        CreateMap<DashboardItemDataConfigAdditional, OutPutDataConfigAdditional>()
            .ForMember(dest => dest.Uploads, opt =>
            {
                // The same non-empty rule guards the way back, so a list emptied on either side is
                // never written over the other side's value.
                opt.Condition(src => src.Uploads is not null && src.Uploads.Any());
                opt.MapFrom(src => src.Uploads);
            })
            .ForMember(dest => dest.CustomValuesConfig, opt =>
            {
                opt.Condition(src => src.CustomValuesConfig is not null && src.CustomValuesConfig.Any());
                opt.MapFrom(src => src.CustomValuesConfig);
            })
            .ForMember(dest => dest.FlatDataSort, opt =>
            {
                opt.Condition(src => src.FlatDataSort is not null && src.FlatDataSort.Any());
                opt.MapFrom(src => src.FlatDataSort);
            })
            .ForMember(dest => dest.DataFilters, opt =>
            {
                opt.Condition(src => src.DataFilters is not null && src.DataFilters.Any());
                opt.MapFrom(src => src.DataFilters);
            })
            .ForMember(dest => dest.DataSortList, opt =>
            {
                // The rename is reversed here: serialized `DataSort` fills the view model's
                // `DataSortList`.
                opt.Condition(src => src.DataSort is not null && src.DataSort.Any());
                opt.MapFrom(src => src.DataSort);
            })
            .ForMember(dest => dest.VariableOverrides, opt =>
            {
                opt.Condition(src => src.VariableOverrides is not null && src.VariableOverrides.Any());
                opt.MapFrom(src => src.VariableOverrides);
            })
            .ForMember(dest => dest.AppliedDrill, opt =>
            {
                opt.Condition(src => src.AppliedDrill is not null && src.AppliedDrill.Any());
                opt.MapFrom(src => src.AppliedDrill);
            })
            .ForMember(dest => dest.CardSort, opt =>
            {
                opt.Condition(src => src.CardSort is not null && src.CardSort.Any());
                opt.MapFrom(src => src.CardSort);
            })
            .ForMember(dest => dest.GeoLayers, opt =>
            {
                opt.Condition(src => src.GeoLayers is not null && src.GeoLayers.Any());
                opt.MapFrom(src => src.GeoLayers);
            })
            .ForMember(dest => dest.TypedExplorationConfigs, opt =>
            {
                // The property pattern requires `ExplorationConfigs` to be non-null and both
                // `PlainExplorationSorting` and `Schemes` to hold at least one item. For example,
                // 3 sortings with 0 schemes fails, so `TypedExplorationConfigs` is not set. A
                // config that went out with empty `Schemes` therefore comes back without
                // `TypedExplorationConfigs`.
                opt.Condition(src => src.ExplorationConfigs is { PlainExplorationSorting.Count: > 0, Schemes.Count: > 0 });
                opt.MapFrom(src => src.ExplorationConfigs);
            })
            .ForMember(dest => dest.ConditionalFormatViewModels, opt =>
            {
                opt.Condition(src => src.ConditionalFormatViewModels is not null && src.ConditionalFormatViewModels.Any());
                opt.MapFrom(src => src.ConditionalFormatViewModels);
            });

        // Shared mappings for Typed ViewModels
        CreateMap<TypedDataConfigAdditional, DashboardItemDataConfigAdditional>()
            .Include<OutPutDataConfigAdditional, DashboardItemDataConfigAdditional>()
            .ForMember(dest => dest.ConditionalFormatViewModels, opt =>
            {
                // `Include` makes this base map's member settings apply to the
                // `OutPutDataConfigAdditional` map above, where that map's own ForMember entries
                // take precedence. It also lets an `OutPutDataConfigAdditional` instance passed
                // through this base map be dispatched to the derived map. Members configured only
                // here, such as `PivotTable`, `DataTop` and `ExtraHints`, reach the derived map
                // this way, without the non-empty conditions.
                opt.MapFrom(src => src.ConditionalFormatViewModels);
            })
            .ForMember(dest => dest.AppliedDrill, opt =>
            {
                opt.MapFrom(src => src.AppliedDrill);
            })
            .ForMember(dest => dest.DataSort, opt =>
            {
                // Same `DataSortList` to `DataSort` rename as in the derived map, but
                // unconditional, so an empty list is copied as empty for a plain
                // `TypedDataConfigAdditional` source.
                opt.MapFrom(src => src.DataSortList);
            })
            .ForMember(dest => dest.DataFilters, opt =>
            {
                opt.MapFrom(src => src.DataFilters);
            })
            .ForMember(dest => dest.CardSort, opt =>
            {
                opt.MapFrom(src => src.CardSort);
            })
            .ForMember(dest => dest.PivotTable, opt =>
            {
                opt.MapFrom(src => src.PivotTable);
            })
            .ForMember(dest => dest.GeoLayers, opt =>
            {
                opt.MapFrom(src => src.GeoLayers);
            })
            .ForMember(dest => dest.ExplorationConfigs, opt =>
            {
                // The `Typed` prefix on the source side is dropped on the serialized side. The
                // same applies to `ExtraHints` below.
                opt.MapFrom(src => src.TypedExplorationConfigs);
            })
            .ForMember(dest => dest.DataTop, opt =>
            {
                opt.MapFrom(src => src.DataTop);
            })
            .ForMember(dest => dest.ExtraHints, opt =>
            {
                opt.MapFrom(src => src.TypedExtraHints);
            })
            .ForMember(dest => dest.ConditionalDisplayViewModel, opt =>
            {
                opt.MapFrom(src => src.ConditionalDisplayViewModel);
            })
            .ForMember(dest => dest.ReferenceLineViewModels, opt =>
            {
                // The `ReverseMap` that follows registers serialization to
                // `TypedDataConfigAdditional` using these same member paths inverted, so each
                // renamed pair also maps back.
                opt.MapFrom(src => src.ReferenceLineViewModels);
            })
            .ReverseMap();

        // `DataConfigAdditional` is filled from `TypedDataConfigAdditional` through the maps
        // above, chosen by the runtime type of that value. `FlatDataConfigs` has the same name on
        // both sides, and it is still listed explicitly.
        CreateMap<DashboardItemInputViewModelTyped, DashboardItemInputViewModelOld>()
            .ForMember(des => des.DataConfigAdditional,
                opt => { opt.MapFrom(src => src.TypedDataConfigAdditional); }
            )
            .ForMember(dest => dest.DataConfigs,
                opt => { opt.MapFrom(src => src.TypedDataConfig); }
            )
            .ForMember(des => des.FlatDataConfigs, opt => { opt.MapFrom(src => src.FlatDataConfigs); });
    }
}
