/*
 * Maps conditional formatting rule entities to export views and, through ReverseMap, back again,
 * so one declaration configures both directions with members matched by name.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ConditionalFormatting
{
    public class ConditionalFormattingRuleProfile : Profile
    {
        public ConditionalFormattingRuleProfile()
        {
            CreateMap<DashboardItemConditionalFormattingRule, DashboardItemConditionalFormattingRuleExportView>().ReverseMap();
        }
    }
}
