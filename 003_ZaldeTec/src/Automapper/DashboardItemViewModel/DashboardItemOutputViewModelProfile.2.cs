/*
 * Registers AutoMapper maps that turn dashboard item view models from their older form into a
 * typed form, and turn the full item view model back again. Each map moves the three config
 * members across renamed properties: DataConfigs to TypedDataConfig, DataConfigAdditional to
 * TypedDataConfigAdditional, and FlatDataConfigs under the same name.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Queries;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Models.DTOs.Feature;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Multilanguage;

namespace ZaldeTec.Automapper.DashboardItemViewModel
{
    public sealed class DashboardItemOutputViewModelProfile : Profile
    {

        public DashboardItemOutputViewModelProfile()
        {

            #region 改成強型別
            // The base view model is mapped only from old to typed, and Title is named explicitly
            // next to the renamed config members.
            CreateMap<DashboardItemBaseViewModelOld, DashboardItemBaseViewModelTyped>()
                .ForMember(dest => dest.Title, opt => opt.MapFrom(src => src.Title))
                .ForMember(dest => dest.TypedDataConfig, opt => opt.MapFrom(src => src.DataConfigs))
                .ForMember(dest => dest.TypedDataConfigAdditional, opt => opt.MapFrom(src => src.DataConfigAdditional))
                .ForMember(dest => dest.FlatDataConfigs, opt => opt.MapFrom(src => src.FlatDataConfigs));

            CreateMap<DashboardItemViewModelOld, DashboardItemViewModelTyped>()
                .ForMember(dest => dest.TypedDataConfig, opt =>
                {
                    // When DataConfigs is null or has zero items, the member is skipped, so
                    // TypedDataConfig keeps the destination's current value instead of receiving
                    // an empty collection.
                    opt.Condition(src => src.DataConfigs is { Count: > 0 });
                    opt.MapFrom(src => src.DataConfigs);
                })
                .ForMember(dest => dest.FlatDataConfigs, opt =>
                {
                    opt.MapFrom(src => src.FlatDataConfigs);
                })
                .ForMember(des => des.TypedDataConfigAdditional, opt =>
                {
                    opt.MapFrom(src => src.DataConfigAdditional);
                });


            // The reverse direction has no condition, so TypedDataConfig is mapped into
            // DataConfigs even when it is null or empty.
            CreateMap<DashboardItemViewModelTyped, DashboardItemViewModelOld>()
                .ForMember(des => des.DataConfigAdditional, opt =>
                {
                    opt.MapFrom(src => src.TypedDataConfigAdditional);
                })
                .ForMember(des => des.DataConfigs, opt =>
                {
                    opt.MapFrom(src => src.TypedDataConfig);
                })
                .ForMember(des => des.FlatDataConfigs, opt => opt.MapFrom(src => src.FlatDataConfigs));
            #endregion
        }
    }
}
