/*
 * Rejects a new user whose Name, Password or PasswordConfirm is null, empty or whitespace; other
 * fields go unchecked here.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Users
{
    public sealed class CreateUserViewModelValidator : AbstractValidator<CreateUserViewModel>
    {
        public CreateUserViewModelValidator()
        {
            RuleFor(x => x.Name).NotEmpty();
            RuleFor(x => x.Password).NotEmpty();
            RuleFor(x => x.PasswordConfirm).NotEmpty();
        }
    }
}
