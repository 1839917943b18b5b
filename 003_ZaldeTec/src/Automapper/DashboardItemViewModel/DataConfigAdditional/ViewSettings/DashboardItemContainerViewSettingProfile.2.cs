/*
 * Maps container view settings to their export view and back by member name; only the export
 * direction is configured specially.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings;

public class DashboardItemContainerViewSettingProfile : Profile
{
    public DashboardItemContainerViewSettingProfile()
    {
        // On export, the view's Id is not filled from the setting and keeps its existing or
        // default value.
        CreateMap<DashboardItemContainerViewSetting, DashboardItemContainerViewSettingExportView>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());
        CreateMap<DashboardItemContainerViewSettingExportView, DashboardItemContainerViewSetting>();
    }
}
