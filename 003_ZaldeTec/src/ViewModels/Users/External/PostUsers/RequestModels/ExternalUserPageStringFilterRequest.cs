/*
 * Describes the JSON shape of a string property filter in an external user page request, with one
 * optional operand per operator. ExternalUserPageFilterModelsMapper copies every operator into the
 * core StringFilter. It also uses the Contains operand to split and join multi-value filters.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;

/// <summary>
/// As a sealed record with init-only properties, instances compare by value and cannot be changed
/// once built.
/// </summary>
public sealed record ExternalUserPageStringFilterRequest
{
    /// <summary>
    /// WhenWritingDefault leaves a property out of serialized JSON while it holds its type's
    /// default value, so unset operators do not appear in output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> Equal { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> NotEqual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> Greater { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> Less { get; init; }

    /// <summary>
    /// ContainsIn and NotContainsIn carry an array of strings rather than a single string.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string[]> ContainsIn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string[]> NotContainsIn { get; init; }

    /// <summary>
    /// Contains is the only operand that the split and join converters read; every other operator
    /// is dropped when a filter is split into a collection.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> Contains { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> StrictContains { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> StartsWith { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> StrictStartsWith { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> EqualsIgnoreCase { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> EndsWith { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> NotEndsWith { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> NotContains { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<string> NotStartsWith { get; init; }
}
