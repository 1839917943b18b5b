/*
 * Maps button view settings to their export view and back. Only the import direction leaves the
 * identifier out.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings;

public sealed class DashboardItemButtonViewSettingsProfile : Profile
{
    public DashboardItemButtonViewSettingsProfile()
    {
        CreateMap<DashboardItemButtonViewSettings, DashboardItemButtonViewSettingsExportView>();

        // The Id of the settings being filled is not set from the export view, so it keeps its
        // default or existing value.
        CreateMap<DashboardItemButtonViewSettingsExportView, DashboardItemButtonViewSettings>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());
    }
}
