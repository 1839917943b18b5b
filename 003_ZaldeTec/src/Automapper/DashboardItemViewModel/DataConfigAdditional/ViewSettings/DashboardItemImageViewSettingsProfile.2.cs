/*
 * Maps image view settings to their export view and back by member name; only the import direction
 * is configured specially.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings;

public class DashboardItemImageViewSettingsProfile : Profile
{
    public DashboardItemImageViewSettingsProfile()
    {
        CreateMap<DashboardItemImageViewSettings, DashboardItemImageViewSettingsExportView>();
        // On import, Id is not taken from the export view; the destination keeps its existing or
        // default value.
        CreateMap<DashboardItemImageViewSettingsExportView, DashboardItemImageViewSettings>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());
    }
}
