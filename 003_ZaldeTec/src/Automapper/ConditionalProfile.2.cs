/*
 * Registers AutoMapper maps for conditional formats, formatting rules and conditional display
 * between database entities and export views. It also adds entity-to-same-entity maps used when
 * copying one entity onto another.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.ViewModels.Application;
using DashboardItemField = ZaldeTec.Database.Entities.DataConfigs.DashboardItemField;

namespace ZaldeTec.Automapper
{
    public class ConditionalProfile : Profile
    {
        /// <summary>
        /// Each ReverseMap call also registers the opposite direction, so the three export-view
        /// maps work both from entity to view and from view to entity.
        /// </summary>
        public ConditionalProfile()
        {
            // Условное форматирование, условное отображение, правило условного межформатирования
            CreateMap<DashboardItemConditionalFormat, DashboardItemConditionalFormatExportView>().ReverseMap();
            CreateMap<DashboardItemConditionalFormattingRuleExportView, DashboardItemConditionalFormattingRule>()
                .ReverseMap();
            CreateMap<DashboardItemConditionalDisplay, DashboardItemConditionalDisplayExportView>().ReverseMap();

            // When one format is mapped onto an existing instance, the other members are copied
            // but Id, DashboardItem and TargetField on the target stay unchanged.
            CreateMap<DashboardItemConditionalFormat, DashboardItemConditionalFormat>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.DashboardItem, opt => opt.Ignore())
                .ForMember(dest => dest.TargetField, opt => opt.Ignore());
            // Rules are copied the same way and keep the target's Id and SourceField.
            CreateMap<DashboardItemConditionalFormattingRule, DashboardItemConditionalFormattingRule>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.SourceField, opt => opt.Ignore());
        }
    }
}
