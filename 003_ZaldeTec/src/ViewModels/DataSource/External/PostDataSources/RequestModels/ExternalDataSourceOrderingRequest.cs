/*
 * Holds one sort direction per column of an external data-source listing, and every property is
 * always serialized.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

public sealed record ExternalDataSourceOrderingRequest
{
    public ExternalSortDirection Id { get; init; }
    public ExternalSortDirection Name { get; init; }
    public ExternalSortDirection Description { get; init; }
    public ExternalSortDirection OwnerName { get; init; }
    public ExternalSortDirection DataSourceType { get; init; }
    /// <summary>
    /// This renames only this column to "dateCreated" on the wire, while the other names follow the
    /// serializer's naming settings.
    /// </summary>
    [JsonPropertyName("dateCreated")]public ExternalSortDirection CreateDate { get; init; }
}
