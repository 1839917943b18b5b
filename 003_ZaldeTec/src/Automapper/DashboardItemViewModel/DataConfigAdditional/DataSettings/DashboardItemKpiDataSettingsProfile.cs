/*
 * Maps KPI data settings between the field entity and its export view, copying members matched by
 * name each way.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.DataSettings
{
    public class DashboardItemKpiDataSettingsProfile : Profile
    {
        public DashboardItemKpiDataSettingsProfile()
        {
            CreateMap<DashboardItemFieldKpiDataSettings, DashboardItemKpiDataSettingsExportView>();
            CreateMap<DashboardItemKpiDataSettingsExportView, DashboardItemFieldKpiDataSettings>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
        }
    }
}
