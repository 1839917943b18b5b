/*
 * Validates ThemeViewModel with only the rules of ThemeDTOValidator, adding none of its own.
 */
using FluentValidation;
using ZaldeTec.DTOs.ThemeDTOs;

namespace ZaldeTec.ViewModels.Theme;

public sealed class ThemeWithIdViewModelValidator : AbstractValidator<ThemeViewModel>
{
    public ThemeWithIdViewModelValidator()
    {
        this.Include(new ThemeDTOValidator());
    }
}
