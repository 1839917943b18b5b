/*
 * Registers AutoMapper maps between the view settings entity and its export view in both
 * directions. Members the mapper skips keep their defaults and are left for calling code to set.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings;

public class DashboardItemBaseViewSettingsProfile : Profile
{
    public DashboardItemBaseViewSettingsProfile()
    {
        // Four distinct view-setting members are ignored, so a mapped export view holds defaults
        // there until the caller fills them in.
        CreateMap<DashboardItemBaseViewSettings, DashboardItemBaseViewSettingsExportView>()
            .ForMember(dest => dest.ContainerViewSetting, s => s.Ignore())              // map manually
            .ForMember(dest => dest.GeoAnalViewSettings, s => s.Ignore())               // map manually
            .ForMember(dest => dest.ImageViewSettings, s => s.Ignore())                 // map manually
            .ForMember(dest => dest.ContainerViewSetting, s => s.Ignore())              // map manually
            .ForMember(dest => dest.VariableControlViewSettings, s => s.Ignore());      // map manually
        ;

        // Id and DashboardItemId are not read from the export view, so an imported entity keeps
        // default keys until assigned.
        CreateMap<DashboardItemBaseViewSettingsExportView, DashboardItemBaseViewSettings>()
            .ForMember(dest => dest.Id, s => s.Ignore())                 // map manually
            .ForMember(dest => dest.DashboardItemId, s => s.Ignore());   // map manually
        ;
    }
}
