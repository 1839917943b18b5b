/*
 * Defines the request body an external caller sends to have an admin create an application,
 * converts it into the internal AdminCreateApplicationViewModel, and validates it with
 * FluentValidation. The validator requires a non-empty Name and checks Icon only when one is
 * supplied.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.ViewModels.Application.External.Admin.PostApplication;

public sealed record ExternalAdminCreateApplicationRequest
{
    public string Name { get; init; }
    public string Description { get; init; }
    public string UserId { get; init; }
    public string Icon { get; init; }
}

internal static class ExternalAdminCreateApplicationRequestMapper
{
    internal static AdminCreateApplicationViewModel ToAdminCreateApplicationViewModel(this ExternalAdminCreateApplicationRequest request)
    {
        return new AdminCreateApplicationViewModel
        {
            Name = request.Name,
            Description = request.Description,
            UserId = request.UserId,
            Icon = request.Icon
        };
    }
}

public sealed class ExternalAdminCreateApplicationRequestValidator :
    AbstractValidator<ExternalAdminCreateApplicationRequest>
{
    public ExternalAdminCreateApplicationRequestValidator(IStringLocalizer<ApplicationsApiController> localizer)
    {
        RuleFor(request => request.Name)
            .NotEmpty();
        // Icon must decode as Base64 and decode to at most 1024 * 100 = 102400 bytes. For example,
        // a 140000-character string decodes to 105000 bytes and fails. The size check returns true
        // for malformed Base64, so a bad string reports only the format message.
        RuleFor(request => request.Icon)
            .Must(HaveValidBase64String)
            .When(request => !string.IsNullOrEmpty(request.Icon))
            .WithMessage(localizer["WrongBase64Format", "icon"].ToString())
            .Must(icon => !HaveValidBase64String(icon) || Convert.FromBase64String(icon).Length <= 1024 * 100)
            .When(request => !string.IsNullOrEmpty(request.Icon))
            .WithMessage(localizer["IconFileSizeExceedsError", 100].ToString());
    }

    /// <summary>
    /// Any exception thrown while decoding is treated as invalid. The rules above may call this up
    /// to twice for one icon.
    /// </summary>
    private static bool HaveValidBase64String(string icon)
    {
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
