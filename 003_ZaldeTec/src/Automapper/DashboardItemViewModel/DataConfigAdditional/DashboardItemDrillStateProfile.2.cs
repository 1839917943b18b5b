/*
 * Maps dashboard item drill states to their export view and back.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public class DashboardItemDrillStateProfile : Profile
{
    public DashboardItemDrillStateProfile()
    {
        CreateMap<DashboardItemDrillState, DashboardItemDrillStateExportView>();
		// On import the Id is left untouched, so an imported drill state keeps the destination's
		// existing Id instead of the exported one.
		CreateMap<DashboardItemDrillStateExportView, DashboardItemDrillState>()
			.ForMember(dest => dest.Id, opt => opt.Ignore());
	}
}
