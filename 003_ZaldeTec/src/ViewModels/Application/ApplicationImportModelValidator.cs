/*
 * Validates an import request. It requires a non-empty application list and file name, then checks
 * each listed application with AppImportInfoValidator.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Application;

public sealed class ApplicationImportModelValidator : AbstractValidator<ApplicationImportViewModel>
{
    public ApplicationImportModelValidator()
    {
        RuleFor(r => r.Applications)
            .NotEmpty();
        
        RuleFor(r => r.FileName)
            .NotEmpty()
            .WithName("file_name");
        
        RuleForEach(x => x.Applications)
            .SetValidator(new AppImportInfoValidator());
    }
}

public sealed class AppImportInfoValidator : AbstractValidator<AppImportInfo>
{
    public AppImportInfoValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(r => r.Id)
            .NotEmpty();

        // For an int, NotEmpty rejects 0, the default value.
        RuleFor(r => r.DirectoryId)
            .NotEmpty()
            .WithName("directory_id");
    }
}
