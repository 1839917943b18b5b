/*
 * Configures export and import maps between the dashboard item drill state entity and its export
 * view.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public class DashboardItemDrillStateProfile : Profile
{
    public DashboardItemDrillStateProfile()
    {
        
        CreateMap<DashboardItemDrillState, DashboardItemDrillStateExportView>();

        
        // Id is ignored on import, so an entity built from export data keeps its default key
        // instead of the exported one.
        CreateMap<DashboardItemDrillStateExportView, DashboardItemDrillState>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

    }
}
