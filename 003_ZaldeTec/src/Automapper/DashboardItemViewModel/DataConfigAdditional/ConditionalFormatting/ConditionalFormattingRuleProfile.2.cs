/*
 * Registers the AutoMapper map from conditional formatting rule entities to their export view,
 * plus its reverse for import.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.ConditionalFormatting
{
    public class ConditionalFormattingRuleProfile : Profile
    {
        public ConditionalFormattingRuleProfile()
        {
            // ReverseMap adds the import direction with no member ignored, so unlike the dimension
            // profile, Id is copied back when names match.
            CreateMap<DashboardItemConditionalFormattingRule, DashboardItemConditionalFormattingRuleExportView>()                 
                .ReverseMap();                         
        }
    }
}
