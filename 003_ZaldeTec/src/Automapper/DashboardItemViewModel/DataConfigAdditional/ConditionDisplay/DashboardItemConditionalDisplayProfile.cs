/*
 * AutoMapper maps for conditional displays: entity-to-entity copies and two-way conversion with
 * the export view.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ConditionDisplay
{
    public class DashboardItemConditionalDisplayProfile : Profile
    {
        public DashboardItemConditionalDisplayProfile()
        {
            // The target keeps its own Id and DashboardItem; other same-named members are copied.
            CreateMap<DashboardItemConditionalDisplay, DashboardItemConditionalDisplay>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.DashboardItem, opt => opt.Ignore());

            // Neither export direction ignores Id, so the key passes through both ways.
            CreateMap<DashboardItemConditionalDisplay, DashboardItemConditionalDisplayExportView>();
            CreateMap<DashboardItemConditionalDisplayExportView, DashboardItemConditionalDisplay>();
        }
    }
}
