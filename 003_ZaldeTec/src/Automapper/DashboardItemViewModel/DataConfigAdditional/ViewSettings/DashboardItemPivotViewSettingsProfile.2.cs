/*
 * Registers AutoMapper maps between pivot view settings and their export view for exporting and
 * importing them.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings
{
    public class DashboardItemPivotViewSettingsProfile : Profile
    {
        public DashboardItemPivotViewSettingsProfile()
        {
            // Here Id is skipped on export, so the export view's Id stays unmapped, while the
            // import map below still copies Id.
            CreateMap<DashboardItemPivotViewSettings, DashboardItemPivotViewSettingsExportView >()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap< DashboardItemPivotViewSettingsExportView , DashboardItemPivotViewSettings>();
        }
    }
}
