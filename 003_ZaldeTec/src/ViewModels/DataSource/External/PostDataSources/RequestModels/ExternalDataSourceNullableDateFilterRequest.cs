/*
 * Describes a date filter for a posted external data-source request, where each property is one
 * comparison operator wrapped in ExternalDataSourceFilterOptionRequest. A caller sets only the
 * operators it needs. The others stay at their default and are left out of the serialized JSON.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

public sealed record ExternalDataSourceNullableDateFilterRequest
{
    /// <summary>
    /// WhenWritingDefault drops a property whose value equals its type's default, so an unset
    /// option never reaches the request body.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly?> Equal { get; init; }
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly?> NotEqual { get; init; }
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly?> Greater { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly?> Less { get; init; }
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly?[]> ContainsIn { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly?[]> NotContainsIn { get; init; }

    /// <summary>
    /// Equal through NotContainsIn carry DateOnly? values and so can hold a null date, while these
    /// four comparisons take non-nullable DateOnly.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly> LessThen { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly> LessThenOrEqual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly> GreaterThen { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<DateOnly> GreaterThenOrEqual { get; init; }
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSourceFilterOptionRequest<ExternalDataSourceDateRangeRequest> Between { get; init; }
}
