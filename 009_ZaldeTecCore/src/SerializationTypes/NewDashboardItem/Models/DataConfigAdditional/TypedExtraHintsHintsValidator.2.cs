/*
 * Validates typed extra hints. CurrentKeys must be a non-empty collection whose keys are all
 * non-empty. ExtraHintsValue must be a non-empty dictionary.
 */
using System.Linq;
using FluentValidation;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class TypedExtraHintsHintsValidator : AbstractValidator<TypedExtraHints>
{
    public TypedExtraHintsHintsValidator()
    {
        RuleFor(x => x.CurrentKeys)
              .NotNull()
              .NotEmpty()
              .ForEach(key => key.NotEmpty());

        RuleFor(x => x.ExtraHintsValue)
            .NotNull()
            .NotEmpty()
            .Must(dict => dict.All(kvp => !string.IsNullOrEmpty(kvp.Key)))
            .ForEach(kvp => kvp.Must(keyValuePair => keyValuePair.Value is not null));
    }
}
