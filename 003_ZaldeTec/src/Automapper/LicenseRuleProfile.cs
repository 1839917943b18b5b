/*
 * Maps an incoming license rule request onto the rule entity.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.License;

namespace ZaldeTec.Automapper
{
    public sealed class LicenseRuleProfile : Profile
    {
        public LicenseRuleProfile()
        {
            CreateMap<LicenseRuleRequest, LicenseRule>()
                .ForMember(dest => dest.DateCreated, opt => opt.Ignore());
        }
    }
}
