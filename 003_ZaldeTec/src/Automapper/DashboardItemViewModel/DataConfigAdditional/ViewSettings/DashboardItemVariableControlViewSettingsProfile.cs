/*
 * Maps variable control view settings between the database entity and its export view, matching
 * members by name in both directions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings
{
    public class DashboardItemVariableControlViewSettingsProfile : Profile
    {
        public DashboardItemVariableControlViewSettingsProfile()
        {
            CreateMap<DashboardItemVariableControlViewSettings, DashboardItemVariableControlViewSettingsExportView>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<DashboardItemVariableControlViewSettingsExportView, DashboardItemVariableControlViewSettings>();
        }
    }
}
