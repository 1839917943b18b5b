/*
 * Filter criteria from the external request body, with one optional sub-filter per column; a
 * column left out stays null. CreateDate is read and written under the JSON name dateCreated, so
 * renaming the property leaves the wire format unchanged.
 */
namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

public sealed record ExternalDataSourceFilterRequest
{
    public ExternalDataSourceIntegerFilterRequest? Id { get; init; }

    public ExternalDataSourceStringFilterRequest? Name { get; init; }

    public ExternalDataSourceStringFilterRequest? Description { get; init; }

    public ExternalDataSourceIntegerFilterRequest? Category { get; init; }

    public ExternalDataSourceStringFilterRequest? OwnerName { get; init; }

    public ExternalDataSourceTypeFilterRequest? DataSourceType { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("dateCreated")]
    public ExternalDataSourceNullableDateFilterRequest? CreateDate { get; init; }
}
