using System.Linq.Expressions;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.DataSource;

/// <summary>
/// Filters of the data source list.
/// </summary>
public sealed record DataSourceFilter : IQueryFilter<DataSourceViewModel>
{
    public PropertyFilter<int>? Id { get; set; }

    public StringFilter? Name { get; set; }

    public StringFilter? Description { get; set; }

    public PropertyFilter<int>? Category { get; set; }

    public StringFilter? OwnerName { get; set; }

    public PropertyFilter<DataSourceType?>? DataSourceType { get; set; }

    /// <summary>
    /// Clients send this filter as "dateCreated", as the sort key of the same column.
    /// </summary>
    [JsonPropertyName("dateCreated")]
    public NullableOrderFilter<DateOnly>? CreateDate { get; set; }

    public IEnumerable<Expression<Func<DataSourceViewModel, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            bindings.Add(this.Id, x => x.Id);
            // Text is compared trimmed and lower-cased, as the list sorts it; blank becomes null.
            bindings.Add(this.Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
            bindings.Add(this.Description, x =>
                string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
            bindings.Add(this.Category, x => x.Category);
            bindings.Add(this.OwnerName, x => x.OwnerName);
            bindings.Add(this.DataSourceType, x => x.DataSourceTypeId);
            bindings.Add(this.CreateDate, x => (DateOnly?)DateOnly.FromDateTime(x.CreateDate));
        });
}
