/*
 * Holds the string filter conditions for an external data source request, with one optional
 * property per comparison. Each property is an ExternalDataSourceFilterOptionRequest, which the
 * option converter writes as its bare value. A property left at its default is left out of the
 * JSON, so only the conditions that were set are sent. ContainsIn and NotContainsIn carry string
 * arrays, and the other properties carry single strings.
 */
namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

using System.Text.Json.Serialization;

public sealed record ExternalDataSourceStringFilterRequest
{
    /// <summary>
    /// WhenWritingDefault compares against the default of
    /// ExternalDataSourceFilterOptionRequest&lt;string&gt;, not the default of string. For example,
    /// a record built as new() { Equal = new("abc") } writes only an Equal key with "abc", subject
    /// to any naming policy in the options.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> Equal { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> NotEqual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> Greater { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> Less { get; init; }

    /// <summary>
    /// Serialized through the option converter as a plain JSON array, so new(new[] { "a", "b" })
    /// writes ["a","b"].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string[]> ContainsIn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string[]> NotContainsIn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> Contains { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> StrictContains { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> StartsWith { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> StrictStartsWith { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> EqualsIgnoreCase { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> EndsWith { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> NotEndsWith { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> NotContains { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<string> NotStartsWith { get; init; }
}
