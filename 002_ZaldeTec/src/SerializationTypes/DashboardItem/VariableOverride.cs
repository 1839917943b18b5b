/*
 * An override of a variable's value, keyed by expression id. Its validator requires an id above
 * zero and a non-empty value.
 */
using System.Text.Json.Serialization;
using FluentValidation;

namespace ZaldeTec.SerializationTypes.DashboardItem;

public sealed record VariableOverride
{
    [JsonPropertyName("id")]
    public int ExpressionId { get; set; }

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// JsonIgnore with no condition excludes Title in both directions, so the "title" name below is
    /// never used.
    /// </summary>
    [JsonIgnore]
    [JsonPropertyName("title")]
    public string? Title { get; set; }
}

public class VariableOverrideValidator : AbstractValidator<VariableOverride>
{
    public VariableOverrideValidator()
    {
        RuleFor(x => x.ExpressionId)
            .GreaterThan(0)
            .WithMessage("Id must be greater than 0.");

        RuleFor(x => x.Value)
            .NotEmpty()
            .WithMessage("Value is required.");
    }
}
