/*
 * Maps dashboard extra hints to their export view and back.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public class DashboardItemExtraHintProfile : Profile
{
	public DashboardItemExtraHintProfile()
	{
		// The export view's Id is never filled. The reverse map has no such rule, so an import
		// copies Id across.
		CreateMap<DashboardItemExtraHint, DashboardItemExtraHintExportView>().ForMember(dest => dest.Id, opt => opt.Ignore());
		CreateMap<DashboardItemExtraHintExportView, DashboardItemExtraHint>();
	}
}
