/*
 * Holds whether a user needs migration, plus a FluentValidation validator for that flag.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Users;

public sealed record CheckMigrationViewModel
{
    /// <summary>
    /// Marked required, so every object initializer must set it.
    /// </summary>
    public required bool NeedsMigration { get; init; }
}

public sealed class CheckMigrationViewModelValidator : AbstractValidator<CheckMigrationViewModel>
{
    public CheckMigrationViewModelValidator()
    {
        RuleFor(x => x.NeedsMigration)
            .NotNull();
    }
}
