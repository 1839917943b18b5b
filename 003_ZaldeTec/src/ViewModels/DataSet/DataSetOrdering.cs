/*
 * Holds a sort direction per data set column and turns them into property sorts over
 * DataSetViewModel. GetOrdering pairs each direction with a key selector through the Bind
 * extension and returns its result.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.DataSet;

public record DataSetOrdering : IQueryOrdering<DataSetViewModel>
{
    public SortDirection Name { get; set; }

    public SortDirection Description { get; set; }

    public SortDirection EtlLoadStatus { get; set; }

    public SortDirection EtlPlanedDateTime { get; set; }

    public SortDirection OwnerName { get; set; }

    public SortDirection DataSource { get; set; }

    public SortDirection DateModified { get; set; }

    /// <summary>
    /// Serialized under "dateCreated", the same JSON name the filter uses.
    /// </summary>
    [JsonPropertyName("dateCreated")]
    public SortDirection CreateDate { get; set; }


    public IEnumerable<PropertySort<DataSetViewModel>> GetOrdering() =>
        this.Bind(bindings =>
        {
            // Name and Description sort keys are trimmed and lowercased, so "Beta" and " alpha"
            // order as alpha, beta, and blank values become null.
            bindings.Add(this.Name, x =>
                string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());

            bindings.Add(this.Description, x =>
                string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());

            bindings.Add(this.EtlLoadStatus, x => x.EtlLoadStatus);
            bindings.Add(this.EtlPlanedDateTime, x => x.EtlPlanedDateTime);

            // Owner and data source keys map blank values to null but keep their original case and
            // spacing.
            bindings.Add(this.OwnerName, x =>
                string.IsNullOrWhiteSpace(x.OwnerName) ? null : x.OwnerName);

            bindings.Add(this.DataSource, x =>
                string.IsNullOrWhiteSpace(x.DataSourceName) ? null : x.DataSourceName);

            bindings.Add(this.DateModified, x => x.DateModified);
            bindings.Add(this.CreateDate, x => x.CreateDate);
        });
}
