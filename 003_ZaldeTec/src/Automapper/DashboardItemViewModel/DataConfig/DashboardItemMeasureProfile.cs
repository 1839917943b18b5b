/*
 * Configures AutoMapper in both directions between dashboard item measures and their export view,
 * copying neither the key nor the expression.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig
{
    public class DashboardItemMeasureProfile : AutoMapper.Profile
    {
        public DashboardItemMeasureProfile()
        {
            CreateMap<DashboardItemMeasure, DashboardItemMeasureExportView>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.Expression, opt => opt.Ignore());

            // Import ignores the expression's foreign key as well as its navigation, so neither is
            // taken from the export view.
            CreateMap<DashboardItemMeasureExportView, DashboardItemMeasure>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.ExpressionId, opt => opt.Ignore())
                .ForMember(dest => dest.Expression, opt => opt.Ignore());
        }
    }
}
