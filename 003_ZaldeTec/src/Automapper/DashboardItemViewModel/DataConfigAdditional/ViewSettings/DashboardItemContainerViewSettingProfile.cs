/*
 * Maps container view settings to their export view and back. Here the Id is skipped when
 * exporting, not when importing.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings;

public class DashboardItemContainerViewSettingProfile : Profile
{
    public DashboardItemContainerViewSettingProfile()
    {
        // The export view's Id is left unset, so it keeps its default value instead of copying the
        // entity's key.
        CreateMap<DashboardItemContainerViewSettings, DashboardItemContainerViewSettingExportView>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        CreateMap<DashboardItemContainerViewSettingExportView, DashboardItemContainerViewSettings>();
    }
}
