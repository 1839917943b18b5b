/*
 * Registers AutoMapper maps between dashboard-item view models and the database
 * DataConfigAdditional model, all set up in the constructor when the profile is added to a mapper
 * configuration. The two OutPutDataConfigAdditional maps copy a collection only when it holds
 * items, so a null or empty source list leaves the destination member as it was instead of
 * overwriting it. The TypedDataConfigAdditional map copies its members without conditions and is
 * reversed with ReverseMap. Through Include, OutPutDataConfigAdditional sources also pick up the
 * typed map's member rules. A last map renames members between two input view model shapes.
 */
using AutoMapper;
using System.Linq;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.ExplorationConfigs;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Automapper.DashboardItemViewModel;

public sealed class DashboardItemInputViewModelProfile : Profile
{
    public DashboardItemInputViewModelProfile()
    {
        // Write direction: a null or empty source list is skipped. When mapping onto an existing
        // entity, its stored list survives; on a newly created entity, that member keeps whatever
        // the entity's constructor gives it.
        CreateMap<OutPutDataConfigAdditional, ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional>()
            .ForMember(dest => dest.Uploads, opt =>
            {
                // The && short-circuits, so Any() runs only on a non-null list and a null Uploads
                // never throws here.
                opt.Condition(src => src.Uploads != null && src.Uploads.Any());
                opt.MapFrom(src => src.Uploads);
            })
            .ForMember(dest => dest.CustomValuesConfig, opt =>
            {
                opt.Condition(src => src.CustomValuesConfig != null && src.CustomValuesConfig.Any());
                opt.MapFrom(src => src.CustomValuesConfig);
            })
            .ForMember(dest => dest.FlatDataSort, opt =>
            {
                opt.Condition(src => src.FlatDataSort != null && src.FlatDataSort.Any());
                opt.MapFrom(src => src.FlatDataSort);
            })
            .ForMember(dest => dest.DataFilters, opt =>
            {
                opt.Condition(src => src.DataFilters != null && src.DataFilters.Any());
                opt.MapFrom(src => src.DataFilters);
            })
            .ForMember(dest => dest.DataSort, opt =>
            {
                // The names differ between the types: the view model's DataSortList feeds the
                // entity's DataSort, and the reverse map below swaps them back.
                opt.Condition(src => src.DataSortList != null && src.DataSortList.Any());
                opt.MapFrom(src => src.DataSortList);
            })
             .ForMember(dest => dest.VariableOverrides, opt =>
             {
                 opt.Condition(src => src.VariableOverrides != null && src.VariableOverrides.Any());
                 opt.MapFrom(src => src.VariableOverrides);
             })
            .ForMember(dest => dest.AppliedDrill, opt =>
            {
                opt.Condition(src => src.AppliedDrill != null && src.AppliedDrill.Any());
                opt.MapFrom(src => src.AppliedDrill);
            })
            .ForMember(dest => dest.CardSort, opt =>
            {
                opt.Condition(src => src.CardSort != null && src.CardSort.Any());
                opt.MapFrom(src => src.CardSort);
            })
            .ForMember(dest => dest.GeoLayers, opt =>
            {
                opt.Condition(src => src.GeoLayers != null && src.GeoLayers.Any());
                opt.MapFrom(src => src.GeoLayers);
            })
             .ForMember(dest => dest.ExplorationConfigs, opt =>
             {
                 // Unlike the lists above, only null is tested here, so a present but empty
                 // exploration config is still copied to the entity.
                 opt.Condition(src => src.TypedExplorationConfigs is not null);
                 opt.MapFrom(src => src.TypedExplorationConfigs);
             })
             .ForMember(dest => dest.ConditionalFormatViewModels, opt =>
             {
                 opt.Condition(src => src.ConditionalFormatViewModels != null && src.ConditionalFormatViewModels.Any());
                 opt.MapFrom(src => src.ConditionalFormatViewModels);
             });

        // Read direction, mirroring the map above with the same skip-on-null-or-empty rule for
        // each list.
        CreateMap<ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional, OutPutDataConfigAdditional>()
            .ForMember(dest => dest.Uploads, opt =>
            {
                opt.Condition(src => src.Uploads != null && src.Uploads.Any());
                opt.MapFrom(src => src.Uploads);
            })
            .ForMember(dest => dest.CustomValuesConfig, opt =>
            {
                opt.Condition(src => src.CustomValuesConfig != null && src.CustomValuesConfig.Any());
                opt.MapFrom(src => src.CustomValuesConfig);
            })
            .ForMember(dest => dest.FlatDataSort, opt =>
            {
                opt.Condition(src => src.FlatDataSort != null && src.FlatDataSort.Any());
                opt.MapFrom(src => src.FlatDataSort);
            })
            .ForMember(dest => dest.DataFilters, opt =>
            {
                opt.Condition(src => src.DataFilters != null && src.DataFilters.Any());
                opt.MapFrom(src => src.DataFilters);
            })
            .ForMember(dest => dest.DataSortList, opt =>
            {
                opt.Condition(src => src.DataSort != null && src.DataSort.Any());
                opt.MapFrom(src => src.DataSort);
            })
            .ForMember(dest => dest.VariableOverrides, opt =>
            {
                opt.Condition(src => src.VariableOverrides != null && src.VariableOverrides.Any());
                opt.MapFrom(src => src.VariableOverrides);
            })
            .ForMember(dest => dest.AppliedDrill, opt =>
            {
                opt.Condition(src => src.AppliedDrill != null && src.AppliedDrill.Any());
                opt.MapFrom(src => src.AppliedDrill);
            })
            .ForMember(dest => dest.CardSort, opt =>
            {
                opt.Condition(src => src.CardSort != null && src.CardSort.Any());
                opt.MapFrom(src => src.CardSort);
            })
            .ForMember(dest => dest.GeoLayers, opt =>
            {
                opt.Condition(src => src.GeoLayers != null && src.GeoLayers.Any());
                opt.MapFrom(src => src.GeoLayers);
            })
            .ForMember(dest => dest.TypedExplorationConfigs, opt =>
             {
                 // The property pattern needs ExplorationConfigs and both of its lists to be
                 // non-null, and each list to hold at least one item. For example, two sorting
                 // entries with zero schemes fails the test, so TypedExplorationConfigs is left
                 // unset. The directions are therefore not symmetric: writing copies an empty
                 // config, while reading drops it.
                 opt.Condition(src => src.ExplorationConfigs is { PlainExplorationSorting.Count: > 0, Schemes.Count: > 0 });
                 opt.MapFrom(src => src.ExplorationConfigs);
             })
             .ForMember(dest => dest.ConditionalFormatViewModels, opt =>
             {
                 opt.Condition(src => src.ConditionalFormatViewModels != null && src.ConditionalFormatViewModels.Any());
                 opt.MapFrom(src => src.ConditionalFormatViewModels);
             });


        #region Live Version
        
        // Base map for the typed view model. Include registers OutPutDataConfigAdditional as a
        // derived source, so such an object, even when passed as a TypedDataConfigAdditional, is
        // mapped with the first map. That map also inherits members configured only here, such as
        // PivotTable, DataTop and ExtraHints. The members below carry no Condition, so they are
        // always assigned, replacing any value already on a destination object.
        CreateMap<TypedDataConfigAdditional, ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional>()
            .Include<OutPutDataConfigAdditional, ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional>()
            .ForMember(dest => dest.ConditionalFormatViewModels, opt =>
             {
                 opt.MapFrom(src => src.ConditionalFormatViewModels);
             })
            .ForMember(dest => dest.AppliedDrill, opt =>
             {
                 opt.MapFrom(src => src.AppliedDrill);
             })
            .ForMember(dest => dest.DataSort, opt =>
            {
                // Same rename as in the first map: DataSortList on the view model, DataSort on the
                // entity.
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
                 opt.MapFrom(src => src.TypedExplorationConfigs);
             })
             .ForMember(dest => dest.DataTop, opt =>
             {
                 opt.MapFrom(src => src.DataTop);
             })
              .ForMember(dest => dest.ExtraHints, opt =>
              {
                  // Another rename, TypedExtraHints to ExtraHints. Because the source is a plain
                  // member path, ReverseMap maps ExtraHints back into TypedExtraHints.
                  opt.MapFrom(src => src.TypedExtraHints);
              })
            .ForMember(dest => dest.ConditionalDisplayViewModel, opt =>
            {
                opt.MapFrom(src => src.ConditionalDisplayViewModel); ;
            })
             .ForMember(dest => dest.ReferenceLineViewModels, opt =>
             {
                 opt.MapFrom(src => src.ReferenceLineViewModels);
             })
        .ReverseMap();
        #endregion Live Version

        #region TestVersion
        // Converts the typed input view model to the older shape by renaming three members. Each
        // nested value then goes through whichever map the configuration holds for its source and
        // destination types.
        CreateMap<DashboardItemInputViewModelTyped, DashboardItemInputViewModelOld>()
            .ForMember(des => des.DataConfigAdditional, opt => opt.MapFrom(src => src.TypedDataConfigAdditional))
            .ForMember(des => des.DataConfigs, opt => opt.MapFrom(src => src.TypedDataConfig))
            .ForMember(des => des.FlatDataConfigs, opt => opt.MapFrom(src => src.FlatDataConfigs));
        #endregion TestVersion

    }

}
