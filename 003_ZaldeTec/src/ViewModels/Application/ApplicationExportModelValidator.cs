/*
 * Rejects export requests whose application id list is null or empty, and reports the error under
 * the JSON name application_ids.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Application;

public sealed class ApplicationExportModelValidator : AbstractValidator<ApplicationExportViewModel>
{
    public ApplicationExportModelValidator()
    {
        RuleFor(r => r.AppIds)
            .NotEmpty()
            .WithName("application_ids");
    }
}
