/*
 * Validates a change request: directory and name must be non-empty, and a non-empty icon must
 * decode as Base64 and be at most 100 KB, each with a localized message.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Applications;

namespace ZaldeTec.ViewModels.Application.External.PutApplication;

public sealed class ExternalApplicationChangeRequestValidator : AbstractValidator<ExternalApplicationChangeRequest>
{
    public ExternalApplicationChangeRequestValidator(IStringLocalizer<ApplicationsApiController> localizer)
    {
        // NotEmpty on an int fails for 0, so an unset DirectoryId is rejected.
        RuleFor(application => application.DirectoryId)
            .NotEmpty();

        RuleFor(application => application.Name)
            .NotEmpty();

        RuleFor(application => application.Icon)
            .Must(HaveValidBase64String)
            .WithMessage(localizer["WrongBase64Format", "icon"].ToString())
            .When(application => !string.IsNullOrEmpty(application.Icon));

        // Like the Base64 rule, this runs only for a non-empty icon, so an omitted icon passes
        // both.
        RuleFor(application => application.Icon)
            .Must(HaveValidSize)
            .WithMessage(localizer["IconFileSizeExceedsError", 100].ToString())
            .When(application => !string.IsNullOrEmpty(application.Icon));
    }
    
    private static bool HaveValidSize(string icon)
    {
        const byte maxSize = 100;

        // Malformed input counts as valid size here, so a bad icon reports only the Base64 error.
        if (!HaveValidBase64String(icon))
        {
            return true;
        }

        byte[] fileBytes = Convert.FromBase64String(icon);
        
        // The limit is 100 * 1024 = 102400 bytes of decoded data, so a 150000-byte icon fails.
        return fileBytes.Length <= maxSize * 1024;
    }
    
    private static bool HaveValidBase64String(string icon)
    {
        // Any exception from decoding, not only a format error, marks the string invalid.
        try
        {
            Convert.FromBase64String(icon);
            
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
