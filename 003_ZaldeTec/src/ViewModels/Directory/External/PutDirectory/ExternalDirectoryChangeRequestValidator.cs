/*
 * Rejects a directory change request whose Name is null, empty or only whitespace, which is what
 * NotEmpty checks for strings.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Directory.External.PutDirectory;

public sealed class ExternalDirectoryChangeRequestValidator : AbstractValidator<ExternalDirectoryChangeRequest>
{
    public ExternalDirectoryChangeRequestValidator()
    {
        RuleFor(directory => directory.Name)
            .NotEmpty()
            .MinimumLength(1);
    }
}
