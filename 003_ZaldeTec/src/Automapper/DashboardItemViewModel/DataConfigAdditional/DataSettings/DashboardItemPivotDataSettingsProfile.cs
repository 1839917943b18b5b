/*
 * Maps pivot data settings between the field entity and its export view in both directions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.DataSettings
{
    public class DashboardItemPivotDataSettingsProfile : Profile
    {
        public DashboardItemPivotDataSettingsProfile()
        {
            CreateMap<DashboardItemFieldPivotDataSettings, DashboardItemPivotDataSettingsExportView>();
            CreateMap<DashboardItemPivotDataSettingsExportView, DashboardItemFieldPivotDataSettings>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
        }
    }
}
