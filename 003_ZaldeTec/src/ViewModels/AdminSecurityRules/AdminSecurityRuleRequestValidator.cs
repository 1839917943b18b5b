/*
 * Checks a security rule request: UserFilter must be non-empty and pass the shared license-type
 * check, otherwise the localized message is reported.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ViewModels.Rule;

namespace ZaldeTec.ViewModels.AdminSecurityRules;

public sealed class AdminSecurityRuleRequestValidator : AbstractValidator<AdminSecurityRuleRequest>
{
    public AdminSecurityRuleRequestValidator(IStringLocalizer<ZaldeTec.SharedResource> localizer)
    {
        RuleFor(x => x.UserFilter)
            .NotEmpty()
            .Must(RuleRequestModelValidator.HaveValidBILicenseTypes)
            .WithMessage(localizer["SecurityRule."].ToString());
    }
}
