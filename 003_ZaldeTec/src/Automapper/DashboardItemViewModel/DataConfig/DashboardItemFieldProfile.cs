/*
 * Configures AutoMapper in both directions between dashboard item fields and their export view.
 * Export skips the measure navigation. Import copies only plain values and leaves the key, both
 * foreign keys and both navigations unset, so no links are carried over from the export view.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig
{
    public class DashboardItemFieldProfile : AutoMapper.Profile
    {
        public DashboardItemFieldProfile()
        {
            CreateMap<DashboardItemField, DashboardItemFieldExportView>()
                .ForMember(dest => dest.DashboardItemMeasure, opt => opt.Ignore());

            CreateMap<DashboardItemFieldExportView, DashboardItemField>()
                .ForMember(dest => dest.Id, opt => opt.Ignore()) 
                .ForMember(dest => dest.DashboardItemMeasureId, opt => opt.Ignore()) 
                .ForMember(dest => dest.DashboardItemMeasure, opt => opt.Ignore()) 
                .ForMember(dest => dest.DashboardItemDimensionId, opt => opt.Ignore()) 
                .ForMember(dest => dest.DashboardItemDimension, opt => opt.Ignore());
        }
    }
}
