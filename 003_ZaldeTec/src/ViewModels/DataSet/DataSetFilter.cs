/*
 * Turns optional per-column filters for data set rows into predicate expressions over
 * DataSetViewModel. GetFilters passes the Bind extension a callback that pairs each filter
 * property with a selector choosing, and sometimes normalizing, the view model value, and returns
 * Bind's result.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.DataSet;

public sealed record DataSetFilter : IQueryFilter<DataSetViewModel>
{
    public StringFilter? Name { get; set; }

    public StringFilter? Description { get; set; }

    public PropertyFilter<int?>? EtlLoadStatus { get; set; }

    public NullableDateFilter? EtlPlanedDateTime { get; set; }

    public NullableDateFilter? EtlsLoadedTime { get; set; }

    public StringFilter? OwnerName { get; set; }

    public StringFilter? DataSource { get; set; }

    public NullableDateFilter? DateModified { get; set; }

    /// <summary>
    /// The C# name differs from the JSON one, so clients send this filter under "dateCreated".
    /// </summary>
    [JsonPropertyName("dateCreated")]
    public NullableDateFilter? CreateDate { get; set; }

    public IEnumerable<Expression<Func<DataSetViewModel, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            // Blank or whitespace names select null, and other names are trimmed and lowercased,
            // so "  Sales " is compared as "sales".
            bindings.Add(this.Name, x =>
                string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());

            bindings.Add(this.Description, x =>
                string.IsNullOrWhiteSpace(x.Description) ? "null" : x.Description.Trim().ToLower());

            bindings.Add(this.EtlLoadStatus, x => x.EtlLoadStatus);

            bindings.Add(this.EtlPlanedDateTime, x => x.EtlPlanedDateTime.HasValue
                ? x.EtlPlanedDateTime.Value
                : (DateTime?)null);

            // The filter property is named EtlsLoadedTime but reads the view model's
            // EtlLoadedDateTime.
            bindings.Add(this.EtlsLoadedTime, x => x.EtlLoadedDateTime.HasValue
                ? x.EtlLoadedDateTime.Value
                : (DateTime?)null);

            // Unlike Name, the owner name is passed through without trimming or lowercasing.
            bindings.Add(this.OwnerName, x => x.OwnerName);

            bindings.Add(this.DataSource, x =>
                string.IsNullOrWhiteSpace(x.DataSourceName) ? "null" : x.DataSourceName.Trim().ToLower());

            bindings.Add(this.DateModified, x => x.DateModified.HasValue
                ? x.DateModified.Value
                : (DateTime?)null);

            bindings.Add(this.CreateDate, x => x.CreateDate);
        });
}
