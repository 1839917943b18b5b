/*
 * Describes one page request for data sources: page number and size, free-text search, sort and
 * filter objects, the selected source ids and an optional current source id. The search text is
 * matched against the name and description, and the ordering record turns each column's sort
 * direction into a sort key over DataSourceViewModel.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.DataSource;

public sealed record DataSourcePageRequest(
    int? PageNumber,
    int? PageSize,
    string? SearchText,
    DataSourceOrdering[]? Sort,
    DataSourceFilter? Filters,
    IEnumerable<int> SelectedDataSources,
    int? CurrentDataSourceId = null)
    : IFullRequest<DataSourceViewModel, DataSourceFilter, DataSourceOrdering>
{
    /// <summary>
    /// The search text is applied only to Name and Description.
    /// </summary>
    public IEnumerable<System.Linq.Expressions.Expression<Func<DataSourceViewModel, string?>>> GetSearchProperties() =>
        this.Props(
            x => x.Name,
            x => x.Description);
}

public record DataSourceOrdering : IQueryOrdering<DataSourceViewModel>
{
    public SortDirection Id { get; set; }
    public SortDirection Name { get; set; }
    public SortDirection Description { get; set; }
    public SortDirection OwnerName { get; set; }
    public SortDirection DataSourceType { get; set; }
    
    /// <summary>
    /// JSON clients send this sort as "dateCreated", which matches the date field name used
    /// elsewhere.
    /// </summary>
    [JsonPropertyName("dateCreated")]
    public SortDirection CreateDate { get; set; }

    public IEnumerable<PropertySort<DataSourceViewModel>> GetOrdering() => this.Bind(bindings =>
    {
        bindings.Add(Id, x => x.Id);
        // Blank names become null, and other names are trimmed and lower-cased, so the sort
        // ignores case and padding.
        bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
        bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
        // Owner names are not trimmed or lower-cased, so case still affects their order.
        bindings.Add(OwnerName, x => string.IsNullOrWhiteSpace(x.OwnerName) ? null : x.OwnerName);
        // Sorting by type uses the numeric DataSourceTypeId, not a display name.
        bindings.Add(DataSourceType, x => x.DataSourceTypeId);
        bindings.Add(CreateDate, x => x.CreateDate);
    });
}
