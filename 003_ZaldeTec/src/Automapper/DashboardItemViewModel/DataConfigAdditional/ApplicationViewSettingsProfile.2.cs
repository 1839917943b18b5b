/*
 * Registers AutoMapper maps in both directions between application view settings and their export
 * view, keeping the Application reference out of both.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.Models.GraphConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public class ApplicationViewSettingsProfile : Profile
{
    public ApplicationViewSettingsProfile()
    {
        CreateMap<ApplicationViewSettings, ApplicationViewSettingsExportView>()
			.ForSourceMember(sourceMember => sourceMember.Application, opt => opt.DoNotValidate());
		// Application is ignored on import, so it keeps whatever value the destination object
		// already had, usually null on a new object.
		CreateMap<ApplicationViewSettingsExportView, ApplicationViewSettings>()
			.ForMember(dest => dest.Application, opt => opt.Ignore());
	}
}
