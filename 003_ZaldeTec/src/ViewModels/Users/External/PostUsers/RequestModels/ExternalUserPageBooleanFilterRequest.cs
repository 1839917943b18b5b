/*
 * Request body options for filtering users on one boolean field, with one optional operand per
 * comparison and arrays for the membership tests; JSON leaves out every operator the caller did
 * not set.
 */
namespace ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;

using System.Text.Json.Serialization;

public sealed record ExternalUserPageBooleanFilterRequest()
{
    /// <summary>
    /// An unset option is the default struct with HasValue false, so it is skipped on write; new
    /// ExternalUserPageFilterOption&lt;bool&gt;(false) has HasValue true and is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<bool> Equal { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<bool> NotEqual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<bool> Greater { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<bool> Less { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<bool[]> ContainsIn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalUserPageFilterOption<bool[]> NotContainsIn { get; init; }
}
