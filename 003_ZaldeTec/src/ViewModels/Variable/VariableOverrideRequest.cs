/*
 * Carries a replacement Value for a variable, with a FluentValidation validator that rejects a
 * null, empty or whitespace-only value.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Variable;

public sealed class VariableOverrideRequest
{
    public string Value { get; set; }
}

public sealed class VariableOverrideRequestValidator : AbstractValidator<VariableOverrideRequest>
{
    public VariableOverrideRequestValidator()
    {
        RuleFor(x => x.Value).NotEmpty();
    }
 }
