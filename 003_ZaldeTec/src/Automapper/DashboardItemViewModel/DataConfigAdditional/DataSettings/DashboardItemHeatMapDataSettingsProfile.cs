/*
 * Maps heat map data settings between the field entity and its export view in both directions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.DataSettings
{
    public class DashboardItemHeatMapDataSettingsProfile : Profile
    {
        public DashboardItemHeatMapDataSettingsProfile()
        {
            CreateMap<DashboardItemFieldHeatMapDataSettings, DashboardItemHeatMapDataSettingsExportView>();
            CreateMap<DashboardItemHeatMapDataSettingsExportView, DashboardItemFieldHeatMapDataSettings>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
        }
    }
}
