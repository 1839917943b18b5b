using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

/// <summary>
/// Int filter settings
/// </summary>
public sealed record ExternalDataSetPageNullableIntegerFilterRequest
{
    /// <summary>
    /// Equal settings
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<int?> Equal { get; init; }

    /// <summary>
    /// Not equal settings
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<int?> NotEqual { get; init; }

    /// <summary>
    /// Greater settings
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<int?> Greater { get; init; }

    /// <summary>
    /// Less settings
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<int?> Less { get; init; }

    /// <summary>
    /// ContainsIn settings
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<int?[]> ContainsIn { get; init; }

    /// <summary>
    /// NotContainsIn settings
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<int?[]> NotContainsIn { get; init; }
}
