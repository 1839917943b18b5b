/*
 * Sets up AutoMapper conversions between the old dashboard item view models and their typed
 * counterparts: the base old model to the typed base model, and the full model in both directions.
 * Each map renames the configuration members (DataConfigs to TypedDataConfig, DataConfigAdditional
 * to TypedDataConfigAdditional) and copies FlatDataConfigs; all other members match by name. The
 * dictionary and nested values are converted only if maps for their element types exist in the
 * same mapper configuration.
 */
using System.Collections.Generic;
using AutoMapper;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Automapper.DashboardItemViewModel
{
#nullable disable
    public sealed class DashboardItemOutputViewModelProfile : Profile
    {
        /// <summary>
        /// The maps take effect once this profile is added to a mapper configuration; the returned
        /// expressions are discarded because each chain is complete.
        /// </summary>
        public DashboardItemOutputViewModelProfile() : base()
        {
            // Title is mapped explicitly here, while unlisted members of the base models still map
            // by matching names.
            _ = CreateMap<DashboardItemBaseViewModelOld, DashboardItemBaseViewModelTyped>()
                .ForMember(dest => dest.Title, (IMemberConfigurationExpression<DashboardItemBaseViewModelOld, DashboardItemBaseViewModelTyped, string> opt) =>
                        opt.MapFrom(src => src.Title))
                .ForMember(dest => dest.TypedDataConfig, (IMemberConfigurationExpression<DashboardItemBaseViewModelOld, DashboardItemBaseViewModelTyped, Dictionary<string, TypedDataConfig>> opt) =>
                        opt.MapFrom(src => src.DataConfigs))
                .ForMember(dest => dest.TypedDataConfigAdditional, (IMemberConfigurationExpression<DashboardItemBaseViewModelOld, DashboardItemBaseViewModelTyped, TypedDataConfigAdditional> opt) =>
                        opt.MapFrom(src => src.DataConfigAdditional))
                .ForMember(dest => dest.FlatDataConfigs, (IMemberConfigurationExpression<DashboardItemBaseViewModelOld, DashboardItemBaseViewModelTyped, Dictionary<string, ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.TypeProperties>> opt) =>
                        opt.MapFrom(src => src.FlatDataConfigs));


            // This map has no Include link to the base map, so its members are configured on their
            // own and Title maps only by name.
            _ = CreateMap<DashboardItemViewModelOld, DashboardItemViewModelTyped>()
                .ForMember(dest => dest.TypedDataConfig, (IMemberConfigurationExpression<DashboardItemViewModelOld, DashboardItemViewModelTyped, Dictionary<string, TypedDataConfig>> opt) =>
                {
                    // The type test is false for null, so Count is never read on a null
                    // dictionary. For null or an empty dictionary the member is skipped and
                    // TypedDataConfig keeps whatever the destination already holds; with two
                    // entries, both are mapped.
                    opt.Condition(src => src.DataConfigs is Dictionary<string, ZaldeTec.Database.Models.DashboardItem.DataConfig> && src.DataConfigs.Count > 0);
                    opt.MapFrom(src => src.DataConfigs);
                })
                .ForMember(des => des.FlatDataConfigs, (IMemberConfigurationExpression<DashboardItemViewModelOld, DashboardItemViewModelTyped, Dictionary<string, ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties.TypeProperties>> opt) =>
                        opt.MapFrom(src => src.FlatDataConfigs))
                .ForMember(des => des.TypedDataConfigAdditional, (IMemberConfigurationExpression<DashboardItemViewModelOld, DashboardItemViewModelTyped, OutPutDataConfigAdditional> opt) =>
                        opt.MapFrom(src => src.DataConfigAdditional));

            // The reverse map has no condition, so TypedDataConfig is always mapped back.
            // FlatDataConfigs holds a different value type on the old model, so this direction
            // needs its own element map.
            _ = CreateMap<DashboardItemViewModelTyped, DashboardItemViewModelOld>()
                .ForMember(des => des.DataConfigAdditional, (IMemberConfigurationExpression<DashboardItemViewModelTyped, DashboardItemViewModelOld, ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional> opt) =>
                        opt.MapFrom(src => src.TypedDataConfigAdditional))
                .ForMember(des => des.DataConfigs, (IMemberConfigurationExpression<DashboardItemViewModelTyped, DashboardItemViewModelOld, Dictionary<string, ZaldeTec.Database.Models.DashboardItem.DataConfig>> opt) =>
                    opt.MapFrom(src => src.TypedDataConfig))
                .ForMember(des => des.FlatDataConfigs, (IMemberConfigurationExpression<DashboardItemViewModelTyped, DashboardItemViewModelOld, Dictionary<string, ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem>> opt) =>
                    opt.MapFrom(src => src.FlatDataConfigs));
        }
    }
#nullable restore
}
