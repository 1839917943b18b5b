/*
 * Registers AutoMapper maps that build security rule entities from full and patch requests and
 * copy one rule entity onto another.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.ViewModels.AdminSecurityRules;

namespace ZaldeTec.Automapper;

public sealed class AdminSecurityRuleProfile: Profile
{
    public AdminSecurityRuleProfile()
    {  
        CreateMap<AdminSecurityRuleRequest, AdminSecurityRule>();
        // CreatedBy and DateCreated are skipped, so copying onto an existing rule keeps its
        // creation details.
        CreateMap<AdminSecurityRule, AdminSecurityRule>().ForMember(dest => dest.CreatedBy, opt => opt.Ignore()).ForMember(dest => dest.DateCreated, opt => opt.Ignore());
        CreateMap<AdminSecurityRulePatchRequest, AdminSecurityRule>();
    }
}
