/*
 * Configures AutoMapper maps that copy, create, export and import SecurityRule entities.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Rule;

namespace ZaldeTec.Automapper;

public sealed class SecurityRuleProfile : Profile
{
    public SecurityRuleProfile()
    {
        // Mapping a rule onto an existing one keeps the target's Id and IsDeleted.
        CreateMap<SecurityRule, SecurityRule>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.IsDeleted, opt => opt.Ignore());

        // Request Modifiers become AllowOperations, and IsEnabled becomes Enable.
        CreateMap<RuleRequestModel, SecurityRule>()
            .ForMember(dest => dest.AllowOperations, opt => opt.MapFrom(src => src.Modifiers))
            .ForMember(dest => dest.Enable, opt => opt.MapFrom(src => src.IsEnabled));

        // Exports leave out the entity Id.
        CreateMap<SecurityRule, SecurityRuleExportView>().ForMember(dest => dest.Id, opt => opt.Ignore());
        // Imports leave Id unset and always enable the rule, whatever the export held.
        CreateMap<SecurityRuleExportView, SecurityRule>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.Enable, opt => opt.MapFrom(src => true));
    }
}
