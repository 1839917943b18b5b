/*
 * Integer column filter with comparison options (equal, not equal, greater, less) and membership
 * options over int arrays. Each option is an ExternalDataSourceFilterOptionRequest, so an option
 * that was not sent has HasValue false. WhenWritingDefault makes serialization skip any option
 * still equal to its default, meaning any option never given a value, even though new(0) would be
 * written.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

public sealed record ExternalDataSourceIntegerFilterRequest
{
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<int> Equal { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<int> NotEqual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<int> Greater { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<int> Less { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<int[]> ContainsIn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<int[]> NotContainsIn { get; init; }
}
