/*
 * Validates that a theme's name is not null, empty or only whitespace.
 */
using FluentValidation;

namespace ZaldeTec.DTOs.ThemeDTOs;

public sealed class ThemeDTOValidator : AbstractValidator<ThemeDTO>
{
    public ThemeDTOValidator() => RuleFor(x => x.Name).NotEmpty().MinimumLength(1);
}
