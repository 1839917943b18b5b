/*
 * Validates a request to create an application. The directory id and name are required, and a
 * non-empty icon must be valid Base64 that decodes to at most 100 KiB.
 */
using System;
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Applications;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Валидатор модели для InsertApplicationAsync.
/// </summary>
public sealed class ApplicationViewModelValidator : AbstractValidator<ApplicationViewModel> {
    public ApplicationViewModelValidator(IStringLocalizer<ApplicationsApiController> localizer) {
        // NotEmpty on an int rejects 0.
        RuleFor(x => x.DirectoryId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty();
        RuleFor(applicationModel => applicationModel.Icon)
            .Must(HaveValidBase64String).When(x => !string.IsNullOrEmpty(x.Icon)).WithMessage(
                localizer["WrongBase64Format", "icon"].ToString())
            .Must(HaveValidSize).When(x => !string.IsNullOrEmpty(x.Icon)).WithMessage(
                localizer["IconFileSizeExceedsError", 100]
                    .ToString());
    }

    private bool HaveValidSize(string icon) {
        // Returns true for bad Base64 so that only the format rule reports it, not both messages.
        if (!HaveValidBase64String(icon)) {
            return true;
        }

        var arrayIcon = Convert.FromBase64String(icon);
        // The limit is 1024 * 100 = 102400 bytes. For example, a 136536-character string decodes
        // to 102402 bytes and fails.
        return arrayIcon.Length <= 1024 * 100;
    }

    private bool HaveValidBase64String(string icon) {
        try {
            Convert.FromBase64String(icon);
        } catch (Exception) {
            return false;
        }

        return true;
    }
}
