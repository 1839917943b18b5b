/*
 * Holds the filter conditions on an external data source's ExternalDataSourceType and follows the
 * same pattern as the string filter: each property is optional and is left out when it is at its
 * default. The values are nullable enums, so an option can wrap null explicitly. How the enum
 * itself appears in JSON depends on the enum handling in the serializer options.
 */
namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

public sealed record ExternalDataSourceTypeFilterRequest
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<ExternalDataSourceType?> Equal { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<ExternalDataSourceType?> NotEqual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<ExternalDataSourceType?> Greater { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<ExternalDataSourceType?> Less { get; init; }

    /// <summary>
    /// The array elements are nullable, so the list can contain null entries next to enum values.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<ExternalDataSourceType?[]> ContainsIn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public ExternalDataSourceFilterOptionRequest<ExternalDataSourceType?[]> NotContainsIn { get; init; }
}
