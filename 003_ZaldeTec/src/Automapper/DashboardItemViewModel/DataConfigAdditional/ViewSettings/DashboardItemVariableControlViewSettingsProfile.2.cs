/*
 * Registers AutoMapper maps between variable control view settings and their export view for
 * exporting and importing them.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings
{
    public class DashboardItemVariableControlViewSettingsProfile : Profile
    {
        public DashboardItemVariableControlViewSettingsProfile()
        {
            // Id is ignored on the export direction, leaving the export view's Id unmapped; the
            // reverse map below ignores nothing, so Id copies on import.
            CreateMap<DashboardItemVariableControlViewSettings, DashboardItemVariableControlViewSettingsExportView >()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap< DashboardItemVariableControlViewSettingsExportView , DashboardItemVariableControlViewSettings>();
        }
    }
}
