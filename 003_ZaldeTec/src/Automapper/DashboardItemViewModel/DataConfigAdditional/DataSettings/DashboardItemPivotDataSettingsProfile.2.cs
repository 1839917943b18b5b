/*
 * Registers AutoMapper maps between pivot field data settings and their export view, copying every
 * matched member on export.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.DataSettings
{
    public class DashboardItemPivotDataSettingsProfile : Profile
    {
        public DashboardItemPivotDataSettingsProfile()
        {
            CreateMap<DashboardItemFieldPivotDataSettings, DashboardItemPivotDataSettingsExportView>();
            // On import Id is ignored, so the destination settings keep their own Id rather than
            // the one carried in the export view.
            CreateMap<DashboardItemPivotDataSettingsExportView, DashboardItemFieldPivotDataSettings>()
                .ForMember(dest => dest.Id, opt =>
                {
                    opt.Ignore();
                }); 
        }
    }
}
