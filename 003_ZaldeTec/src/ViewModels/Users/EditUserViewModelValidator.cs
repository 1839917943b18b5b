/*
 * Validates a user edit: Id and Name must not be blank, and group ids must not repeat.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using System.Linq;

namespace ZaldeTec.ViewModels.Users
{
    public sealed class EditUserViewModelValidator : AbstractValidator<EditUserViewModel>
    {
        public EditUserViewModelValidator(IStringLocalizer<ZaldeTec.SharedResource> localizer)
        {
            RuleFor(x => x.Id).NotEmpty();
            RuleFor(x => x.Name).NotEmpty().MinimumLength(1);
            // Null Groups passes; [1, 2, 2] fails because its length 3 exceeds its 2 distinct
            // values.
            RuleFor(x => x.Groups)
                .Must(x => x == null || x.Length == x.Distinct().Count())
                .WithMessage(localizer["DuplicateUserGroups"]);
        }
    }
}
