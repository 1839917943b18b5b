/*
 * Defines AutoMapper maps in both directions between the application view settings entity and its
 * export view, so settings can be exported and later read back into an entity.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public class ApplicationViewSettingsProfile : Profile
{
    public ApplicationViewSettingsProfile()
    {
        // Application is excluded from configuration validation on the source side, so having no
        // matching member on the export view does not fail validation.
        CreateMap<ApplicationViewSettings, ApplicationViewSettingsExportView>()
            .ForSourceMember(sourceMember => sourceMember.Application, opt => opt.DoNotValidate());

        
        // Importing never sets Application, so the owning application must be attached by the
        // caller.
        CreateMap<ApplicationViewSettingsExportView, ApplicationViewSettings>()
            .ForMember(dest => dest.Application,
                opt => opt.Ignore());

    }
}
