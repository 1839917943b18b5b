/*
 * Requires a non-empty Guid id, so Guid.Empty fails, and errors name the field id.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Application;

public sealed class DuplicatingApplicationViewModelValidator : AbstractValidator<DuplicatingApplicationViewModel> {
    public DuplicatingApplicationViewModelValidator() {
        RuleFor(r => r.Id)
            .NotEmpty()
            .WithName("id");
    }
}
