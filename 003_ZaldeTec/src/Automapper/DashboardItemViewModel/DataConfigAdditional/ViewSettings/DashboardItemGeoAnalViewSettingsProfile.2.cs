/*
 * Maps geo view settings to their export view and back by member name; only the export direction
 * is configured specially.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings;

public class DashboardItemGeoAnalViewSettingsProfile : Profile
{
    public DashboardItemGeoAnalViewSettingsProfile()
    {
        // On export, the view's Id is not copied from the settings and stays at its existing or
        // default value.
        CreateMap<DashboardItemGeoAnalViewSettings, DashboardItemGeoAnalViewSettingsExportView>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());
        CreateMap<DashboardItemGeoAnalViewSettingsExportView, DashboardItemGeoAnalViewSettings>();
    }
}
