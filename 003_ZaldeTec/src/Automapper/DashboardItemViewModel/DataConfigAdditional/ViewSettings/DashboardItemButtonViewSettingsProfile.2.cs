/*
 * Maps button view settings to their export view and back by member name; only the import
 * direction is configured specially.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings;

public sealed class DashboardItemButtonViewSettingsProfile : Profile
{
    public DashboardItemButtonViewSettingsProfile()
    {
        CreateMap<DashboardItemButtonViewSettings, DashboardItemButtonViewSettingsExportView>();
        // On import, Id is not copied from the export view; the destination keeps its existing or
        // default value.
        CreateMap<DashboardItemButtonViewSettingsExportView, DashboardItemButtonViewSettings>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());
    }
}
