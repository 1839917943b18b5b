/*
 * Registers AutoMapper maps between KPI field data settings and their export view, copying every
 * matched member on export.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.DataSettings
{
    public class DashboardItemKpiDataSettingsProfile : Profile
    {
        public DashboardItemKpiDataSettingsProfile()
        {
            CreateMap<DashboardItemFieldKpiDataSettings, DashboardItemKpiDataSettingsExportView>();
            // On import the settings Id is ignored, so a mapped settings object keeps whatever Id
            // it already had instead of the exported one.
            CreateMap<DashboardItemKpiDataSettingsExportView, DashboardItemFieldKpiDataSettings>()
                .ForMember(dest => dest.Id, opt =>
                {
                    opt.Ignore();
                });
        }
    }
}
