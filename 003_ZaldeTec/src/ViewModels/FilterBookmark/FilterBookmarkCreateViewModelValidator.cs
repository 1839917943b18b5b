/*
 * Validates bookmark creation input by rejecting a null, empty or whitespace-only Name; no other
 * property is checked.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.FilterBookmark
{
    public sealed class FilterBookmarkCreateViewModelValidator : AbstractValidator<FilterBookmarkCreateViewModel>
    {
        public FilterBookmarkCreateViewModelValidator()
        {
            RuleFor(x => x.Name).NotEmpty().MinimumLength(1);
            
        }
    }
}
