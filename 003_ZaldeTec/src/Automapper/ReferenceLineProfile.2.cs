/*
 * Registers AutoMapper maps for reference-line data, where each listed entity type maps to its
 * export view, back from that view, and onto another instance of its own type. On every map back
 * from a view and every same-type map, the Id member is ignored, so the destination keeps whatever
 * Id it already had, such as the default on a freshly created object. If an entity holds members
 * of the other listed types, AutoMapper can use their maps for those members too.
 */
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.ViewModels.Application;

using AutoMapper;

namespace ZaldeTec.Automapper;

public sealed class ReferenceLineProfile : Profile
{
    /// <summary>
    /// AutoMapper picks up these maps only once this profile is added to a mapper configuration.
    /// The constructor itself maps nothing.
    /// </summary>
    public ReferenceLineProfile()
    {
        this.CreateMap<ReferenceLine, ReferenceLineExportView>();
        // Ignoring Id means the key from an imported view never lands on the entity, so a newly
        // created entity keeps its default Id.
        this.CreateMap<ReferenceLineExportView, ReferenceLine>()
            .ForMember(dest => dest.Id, source => source.Ignore());

        this.CreateMap<MarkSettings, MarkSettingsExportView>();
        this.CreateMap<MarkSettingsExportView, MarkSettings>()
            .ForMember(dest => dest.Id, source => source.Ignore());

        this.CreateMap<MarkSettingsConditionalFormat, MarkSettingsConditionalFormatExportView>();
        this.CreateMap<MarkSettingsConditionalFormatExportView, MarkSettingsConditionalFormat>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<MarkSettingsConditionalFormattingRule, MarkSettingsConditionalFormattingRuleExportView>();
        this.CreateMap<MarkSettingsConditionalFormattingRuleExportView, MarkSettingsConditionalFormattingRule>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<LineSettings, LineSettingsExportView>();
        this.CreateMap<LineSettingsExportView, LineSettings>()
            .ForMember(dest => dest.Id, source => source.Ignore());

        this.CreateMap<LineSettingsConditionalFormat, LineSettingsConditionalFormatExportView>();
        this.CreateMap<LineSettingsConditionalFormatExportView, LineSettingsConditionalFormat>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<LineSettingsConditionalFormattingRule, LineSettingsConditionalFormattingRuleExportView>();
        this.CreateMap<LineSettingsConditionalFormattingRuleExportView, LineSettingsConditionalFormattingRule>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<ReferenceLineConditionalDisplay, ReferenceLineConditionalDisplayExportView>();
        this.CreateMap<ReferenceLineConditionalDisplayExportView, ReferenceLineConditionalDisplay>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        // Mapping a ReferenceLine onto a new ReferenceLine gives a copy whose other members come
        // from the source while its Id stays at the default.
        this.CreateMap<ReferenceLine, ReferenceLine>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<MarkSettings, MarkSettings>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<MarkSettingsConditionalFormat, MarkSettingsConditionalFormat>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<MarkSettingsConditionalFormattingRule, MarkSettingsConditionalFormattingRule>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<LineSettings, LineSettings>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<LineSettingsConditionalFormat, LineSettingsConditionalFormat>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        this.CreateMap<LineSettingsConditionalFormattingRule, LineSettingsConditionalFormattingRule>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        // Like the other same-type maps above, this one leaves the destination's Id untouched.
        this.CreateMap<ReferenceLineConditionalDisplay, ReferenceLineConditionalDisplay>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());
    }
}
