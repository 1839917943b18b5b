/*
 * Configures export and import maps between the dashboard item extra hint entity and its export
 * view.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public class DashboardItemExtraHintProfile : Profile
{
    public DashboardItemExtraHintProfile()
    {
        
        // Here the export side ignores Id, while the import map copies matching members by name.
        CreateMap<DashboardItemExtraHint, DashboardItemExtraHintExportView>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        
        CreateMap<DashboardItemExtraHintExportView, DashboardItemExtraHint>();
    }
}
