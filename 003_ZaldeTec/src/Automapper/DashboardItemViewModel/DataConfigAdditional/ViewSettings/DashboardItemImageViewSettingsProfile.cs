/*
 * Maps image view settings between the entity and its export view in both directions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings
{
    public class DashboardItemImageViewSettingsProfile : Profile
    {
        public DashboardItemImageViewSettingsProfile()
        {
            CreateMap<DashboardItemImageViewSettings, DashboardItemImageViewSettingsExportView>();
            CreateMap<DashboardItemImageViewSettingsExportView, DashboardItemImageViewSettings>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
        }
    }
}
