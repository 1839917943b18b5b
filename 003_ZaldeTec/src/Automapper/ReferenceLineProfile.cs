/*
 * Registers AutoMapper maps for reference lines and their mark settings, line settings,
 * conditional formats, formatting rules and conditional display. Each entity type gets three maps:
 * entity to export view, export view back to entity, and entity onto its own type. Only the first
 * kind copies Id. The other two ignore it, so whichever object receives the data keeps its own
 * key. All maps are declared in the constructor and take effect once the profile is added to a
 * MapperConfiguration.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.ViewModels.Application.AppExportModels;
namespace ZaldeTec.Automapper
{
    public sealed class ReferenceLineProfile : Profile
    {
        public ReferenceLineProfile()
        {
            // With no member options, every same-named readable member is copied by convention,
            // including Id if the view has one.
            CreateMap<ReferenceLine, ReferenceLineExportView>();

            // Because Id is ignored, mapping a view onto an existing entity leaves that entity's
            // key unchanged, and a newly created entity gets the Id type's default value.
            CreateMap<ReferenceLineExportView, ReferenceLine>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<MarkSettings, MarkSettingsExportView>();

            CreateMap<MarkSettingsExportView, MarkSettings>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<MarkSettingsConditionalFormat, MarkSettingsConditionalFormatExportView>();

            CreateMap<MarkSettingsConditionalFormatExportView, MarkSettingsConditionalFormat>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<MarkSettingsConditionalFormattingRule, MarkSettingsConditionalFormattingRuleExportView>();

            CreateMap<MarkSettingsConditionalFormattingRuleExportView, MarkSettingsConditionalFormattingRule>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<LineSettings, LineSettingsExportView>();

            CreateMap<LineSettingsExportView, LineSettings>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<LineSettingsConditionalFormat, LineSettingsConditionalFormatExportView>();

            CreateMap<LineSettingsConditionalFormatExportView, LineSettingsConditionalFormat>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<LineSettingsConditionalFormattingRule, LineSettingsConditionalFormattingRuleExportView>();

            CreateMap<LineSettingsConditionalFormattingRuleExportView, LineSettingsConditionalFormattingRule>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<ReferenceLineConditionalDisplay, ReferenceLineConditionalDisplayExportView>();

            // When the configuration is validated, an ignored Id is not reported as an unmapped
            // destination member.
            CreateMap<ReferenceLineConditionalDisplayExportView, ReferenceLineConditionalDisplay>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());


            // Same-type maps copy every matching member from one entity to another except Id, so
            // one instance's values can be placed into another without taking over the source's
            // key.
            CreateMap<ReferenceLine, ReferenceLine>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<MarkSettings, MarkSettings>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<MarkSettingsConditionalFormat, MarkSettingsConditionalFormat>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<MarkSettingsConditionalFormattingRule, MarkSettingsConditionalFormattingRule>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<LineSettings, LineSettings>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<LineSettingsConditionalFormat, LineSettingsConditionalFormat>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<LineSettingsConditionalFormattingRule, LineSettingsConditionalFormattingRule>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<ReferenceLineConditionalDisplay, ReferenceLineConditionalDisplay>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
        }
    }
}
