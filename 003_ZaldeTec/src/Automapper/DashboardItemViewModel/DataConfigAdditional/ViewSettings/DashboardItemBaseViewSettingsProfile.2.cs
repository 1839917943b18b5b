/*
 * Maps stored base view settings to their export view and back, leaving nested type-specific
 * settings and the identity keys out of the mapping.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ViewSettings;

public class DashboardItemBaseViewSettingsProfile : Profile
{
    public DashboardItemBaseViewSettingsProfile()
    {
        // The nested settings for container, geo, image and variable control stay unset here, so
        // they must be filled elsewhere if an export needs them.
        CreateMap<DashboardItemBaseViewSettings, DashboardItemBaseViewSettingsExportView>()
            .ForMember(dest => dest.ContainerViewSetting, opt => opt.Ignore())
            .ForMember(dest => dest.GeoAnalViewSettings, opt => opt.Ignore())
            .ForMember(dest => dest.ImageViewSettings, opt => opt.Ignore())
            .ForMember(dest => dest.ContainerViewSetting, opt => opt.Ignore())
            .ForMember(dest => dest.VariableControlViewSettings, opt => opt.Ignore())
            ;

        // Id and DashboardItemId are ignored, so imported values never overwrite them; they keep
        // the destination's current values.
        CreateMap<DashboardItemBaseViewSettingsExportView, DashboardItemBaseViewSettings>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.DashboardItemId, opt => opt.Ignore());

    }
}
