/*
 * Validates license rule requests with FluentValidation, accepting only the CPM or PPU license
 * type and rejecting anything else.
 */
using FluentValidation;
using ZaldeTec.ViewModels;
using QLicenseCore;

namespace ZaldeTec.ViewModels.License;

public sealed class LicenseRuleRequestValidator : AbstractValidator<LicenseRuleRequest>
{
    private static readonly BILicenseTypes[] AllowedLicenseTypes =
    [
        BILicenseTypes.CPM,
        BILicenseTypes.PPU
    ];

    public LicenseRuleRequestValidator()
    {
        // The message lists the enum names, producing "LicenseType must be one of: CPM, PPU".
        RuleFor(x => x.LicenseType)
            .Must(type => AllowedLicenseTypes.Contains(type))
            .WithMessage($"LicenseType must be one of: {string.Join(", ", AllowedLicenseTypes)}");
    }
}
