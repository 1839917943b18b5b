/*
 * Maps pivot view settings between the entity and its export view in both directions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings
{
    public class DashboardItemPivotViewSettingsProfile : Profile
    {
        public DashboardItemPivotViewSettingsProfile()
        {
            CreateMap<DashboardItemPivotViewSettings, DashboardItemPivotViewSettingsExportView>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<DashboardItemPivotViewSettingsExportView, DashboardItemPivotViewSettings>();
        }
    }
}
