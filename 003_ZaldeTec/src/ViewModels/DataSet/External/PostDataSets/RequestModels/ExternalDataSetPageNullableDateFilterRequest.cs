using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

/// <summary>
/// Date filter settings
/// </summary>
public sealed record ExternalDataSetPageNullableDateFilterRequest
{
    /// <summary>
    /// Between settings
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<ExternalDataSetPageDateRangeRequest>? Between { get; init; }
}
