/*
 * Registers AutoMapper maps that convert dashboard-item conditional formats, formatting rules and
 * displays to and from their export views, and that map each format or rule entity onto the same
 * type while leaving its key and linked objects out.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper
{
    public class ConditionalProfile : Profile
    {
        public ConditionalProfile()
        {
            // ReverseMap adds the opposite direction, so export views can also be mapped back into
            // entities.
            CreateMap<DashboardItemConditionalFormat, DashboardItemConditionalFormatExportView>().ReverseMap();
            CreateMap<DashboardItemConditionalFormattingRuleExportView, DashboardItemConditionalFormattingRule>().ReverseMap();
            CreateMap<DashboardItemConditionalDisplay, DashboardItemConditionalDisplayExportView>().ReverseMap();

            // Ignored members are not copied, so a new object keeps defaults for Id, DashboardItem
            // and TargetField, and an existing one keeps its own values.
            CreateMap<DashboardItemConditionalFormat, DashboardItemConditionalFormat>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.DashboardItem, opt => opt.Ignore())
                .ForMember(dest => dest.TargetField, opt => opt.Ignore());

            // Same treatment for rules: every other matching member is copied, but Id and
            // SourceField are not.
            CreateMap<DashboardItemConditionalFormattingRule, DashboardItemConditionalFormattingRule>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.SourceField, opt => opt.Ignore());
        }
    }
}
