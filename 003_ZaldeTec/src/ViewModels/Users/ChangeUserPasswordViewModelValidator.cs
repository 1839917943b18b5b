/*
 * Requires both Password and PasswordConfirm to be non-null and not empty or whitespace, using
 * FluentValidation NotEmpty.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Users
{
    public sealed class ChangeUserPasswordViewModelValidator : AbstractValidator<ChangeUserPasswordViewModel>
    {
        public ChangeUserPasswordViewModelValidator()
        {
            RuleFor(x => x.Password).NotEmpty();
            RuleFor(x => x.PasswordConfirm).NotEmpty();
        }
    }
}
