using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

/// <summary>
/// Sorting settings
/// </summary>
public sealed record ExternalDataSetPageOrderingRequest
{
    /// <summary>
    /// Name sorting
    /// </summary>
    public ExternalSortDirection Name { get; init; }

    /// <summary>
    /// Description sorting
    /// </summary>
    public ExternalSortDirection Description { get; init; }

    /// <summary>
    /// Status sorting
    /// </summary>
    public ExternalSortDirection EtlLoadStatus { get; init; }

    /// <summary>
    /// Date sorting
    /// </summary>
    public ExternalSortDirection EtlPlanedDateTime { get; init; }

    /// <summary>
    /// Owner name sorting
    /// </summary>
    public ExternalSortDirection OwnerName { get; init; }

    /// <summary>
    /// Data source sorting
    /// </summary>
    public ExternalSortDirection DataSource { get; init; }

    /// <summary>
    /// Date data set was modified last time
    /// </summary>
    public ExternalSortDirection DateModified { get; init; }

    /// <summary>
    /// Date data set was created
    /// </summary>
    [JsonPropertyName("dateCreated")]
    public ExternalSortDirection CreateDate { get; init; }
}
