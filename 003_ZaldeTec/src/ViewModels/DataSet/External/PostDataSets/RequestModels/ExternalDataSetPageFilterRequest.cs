using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

/// <summary>
/// Data set filtering model
/// </summary>
public sealed record ExternalDataSetPageFilterRequest
{
    /// <summary>
    /// Name filter
    /// </summary>
    public ExternalDataSetPageStringFilterRequest? Name { get; init; }

    /// <summary>
    /// Description filter
    /// </summary>
    public ExternalDataSetPageStringFilterRequest? Description { get; init; }

    /// <summary>
    /// Status filter
    /// </summary>
    public ExternalDataSetPageNullableIntegerFilterRequest? EtlLoadStatus { get; init; }

    /// <summary>
    /// Date filter
    /// </summary>
    public ExternalDataSetPageNullableDateFilterRequest? EtlPlanedDateTime { get; init; }

    /// <summary>
    /// Date loaded filter
    /// </summary>
    public ExternalDataSetPageNullableDateFilterRequest? EtlsLoadedTime { get; init; }

    /// <summary>
    /// Owner name filter
    /// </summary>
    public ExternalDataSetPageStringFilterRequest? OwnerName { get; init; }

    /// <summary>
    /// Data source filter
    /// </summary>
    public ExternalDataSetPageStringFilterRequest? DataSource { get; init; }

    /// <summary>
    /// Date data set was modified last time
    /// </summary>
    public ExternalDataSetPageNullableDateFilterRequest? DateModified { get; init; }

    /// <summary>
    /// Date data set was created
    /// </summary>
    [JsonPropertyName("dateCreated")]
    public ExternalDataSetPageNullableDateFilterRequest? CreateDate { get; init; }
}
