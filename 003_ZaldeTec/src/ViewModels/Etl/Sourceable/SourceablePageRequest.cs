/*
 * Describes a paged query over sourceable rows, which are datasets and data sources, for binding
 * from JSON. A request carries a page number and size, filter and sort objects, search text,
 * restrictions and an optional relevance context. Each filter or sort property is paired with a
 * selector on SourceableViewModel through the context that Bind supplies, giving expressions a
 * query layer can use. The static constructor resolves the type-name strings once, so the type
 * filter can compare them as strings.
 */
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.JsonConverters.Enums;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.Etl.Sourceable;

/// <summary>
/// Both values are nullable, so a field left out of the JSON stays null instead of becoming false
/// or zero.
/// </summary>
public sealed class ModelRestrictionsRequest
{
    [JsonPropertyName("isDwh")]
    public bool? IsDwh { get; init; }
    
    [JsonPropertyName("dataSourceId")]
    public int? DataSourceId { get; init; }
}

public sealed class SourceablePageRequest : 
    IRelevantFullRequest<SourceableViewModel, SourceableQueryFilter, SourceableQueryOrdering, SourceableRelevantContext>
{
    /// <summary>
    /// Lets a deserializer create the request and then fill the init properties.
    /// </summary>
    public SourceablePageRequest() { }
    
    /// <summary>
    /// ModelRestrictions is not a parameter here, so it stays null unless an object initializer
    /// sets it.
    /// </summary>
    public SourceablePageRequest(
        int? pageNumber, 
        int? pageSize, 
        SourceableQueryFilter filters,
        SourceableQueryOrdering[] sort,
        string searchText, 
        SourceableRelevantContext relevantQueryContext
    )
    {
        PageNumber = pageNumber;
        PageSize = pageSize;
        Filters = filters;
        Sort = sort;
        SearchText = searchText;
        RelevantQueryContext = relevantQueryContext;
    }

    public int? PageNumber { get; init; }
    
    public int? PageSize { get; init; }
    
    public SourceableQueryFilter Filters { get; init; }
    
    public SourceableQueryOrdering[] Sort { get; init; }
    
    public string SearchText { get; init; }
    
    public ModelRestrictionsRequest ModelRestrictions { get; init; }
    
    [JsonPropertyName("relevantContext")]
    public SourceableRelevantContext RelevantQueryContext { get; init; }
    /// <summary>
    /// Null means no relevance filter. Otherwise the expression matches only the data source whose
    /// Id equals CreatedDatasourceId. With CreatedDatasourceId 42, a data source with Id 42
    /// matches, but a dataset with Id 42 does not, because the type check fails. The lambda reads
    /// RelevantQueryContext through this, so it uses the value present when the expression runs.
    /// </summary>
    public Expression<Func<SourceableViewModel, bool>> GetRelevantFilter()
    {
        return RelevantQueryContext is null ? null
            : sourceable => sourceable.Id == RelevantQueryContext.CreatedDatasourceId && 
                            sourceable.SourceableType == SourceableType.DataSource;
    }

    /// <summary>
    /// Search text is matched against these two properties: the name and the owner name.
    /// </summary>
    public IEnumerable<Expression<Func<SourceableViewModel, string>>> GetSearchProperties()
    {
        return this.Props(
            sourceable => sourceable.Name,
            sourceable => sourceable.OwnerName
        );
    }
}

public sealed class SourceableQueryFilter : IQueryFilter<SourceableViewModel>
{
    private static readonly string _datasetSourceableType;
    private static readonly string _datasourceSourceableType;

    /// <summary>
    /// For each SourceableType value, this picks the JsonEnumName attribute tagged
    /// "POSTSourceableAPI" and keeps its alias. Single throws if a value has no such attribute or
    /// has more than one, and that makes the type's first use fail. The same tag drives the
    /// converter on SourceableViewModel.SourceableType, so the filter strings match the serialized
    /// "type" values.
    /// </summary>
    static SourceableQueryFilter()
    {
        var sourceableTypes = Enum.GetValues<SourceableType>()
            .ToImmutableSortedDictionary(
                st => st,
                st => st.GetAttributes<JsonEnumName>()
                    .Single(a => a.Tag == "POSTSourceableAPI")
                    .Alias
            );

        _datasetSourceableType = sourceableTypes[SourceableType.Dataset];
        _datasourceSourceableType = sourceableTypes[SourceableType.DataSource];
    }
    
    [JsonPropertyName("name")]
    public StringFilter Name { get; init; }
    
    [JsonPropertyName("type")]
    public StringFilter SourceableTypeValue { get; init; }
    
    [JsonPropertyName("description")]
    public StringFilter Description { get; init; }
    
    [JsonPropertyName("ownerId")]
    public StringFilter OwnerId { get; init; }
    
    [JsonPropertyName("ownerName")]
    public StringFilter OwnerName { get; init; }
    
    [JsonPropertyName("dateCreated")]
    public DateFilter DateCreated { get; init; }
    
    [JsonPropertyName("dateModified")]
    public NullableDateFilter DateModified { get; init; }
    
    [JsonPropertyName("dataSourceType")]
    public PropertyFilter<int?> DatasourceType { get; init; }
    
    [JsonPropertyName("dataSourceCategory")]
    public PropertyFilter<int?> DatasourceCategory { get; init; }
    
    public IEnumerable<Expression<Func<SourceableViewModel, bool>>> GetFilters()
    {
        return this.Bind(filterContext =>
        {
            // The type filter is a StringFilter, so the enum is turned into the same alias string
            // clients see. Any type other than Dataset or DataSource becomes "unknown".
            filterContext.Add(
                SourceableTypeValue,
                sourceable => sourceable.SourceableType == SourceableType.Dataset
                    ? _datasetSourceableType 
                    : sourceable.SourceableType == SourceableType.DataSource ? _datasourceSourceableType : "unknown"
            );

            filterContext.Add(Name, sourceable => sourceable.Name);
            filterContext.Add(Description, sourceable => sourceable.Description);
            filterContext.Add(OwnerId, sourceable => sourceable.OwnerId);
            filterContext.Add(OwnerName, sourceable => sourceable.OwnerName);
            
            filterContext.Add(DateCreated, sourceable => sourceable.DateCreated);
            filterContext.Add(DateModified, sourceable => sourceable.DateModified);

            // The nullable enum is cast to int? so it can be compared with the numeric values of a
            // PropertyFilter<int?>. A row without a data source type yields null.
            filterContext.Add(DatasourceType, sourceable => (int?)sourceable.DatasourceType);
            filterContext.Add(DatasourceCategory, sourceable => (int?)sourceable.DatasourceCategory);
        });
    }
}

public sealed class SourceableQueryOrdering : IQueryOrdering<SourceableViewModel>
{
    [JsonPropertyName("name")]
    public SortDirection Name { get; init; }
    
    [JsonPropertyName("ownerName")]
    public SortDirection OwnerName { get; init; }
    
    [JsonPropertyName("dateCreated")]
    public SortDirection DateCreated { get; init; }
    
    [JsonPropertyName("dateModified")]
    public SortDirection DateModified { get; init; }

    /// <summary>
    /// Each SortDirection is paired with its property selector. Only these four columns can be
    /// sorted.
    /// </summary>
    public IEnumerable<PropertySort<SourceableViewModel>> GetOrdering()
    {
        return this.Bind(sortContext =>
        {
            sortContext.Add(Name, sourceable => sourceable.Name);
            sortContext.Add(OwnerName, sourceable => sourceable.OwnerName);
            sortContext.Add(DateCreated, sourceable => sourceable.DateCreated);
            sortContext.Add(DateModified, sourceable => sourceable.DateModified);
        });
    }
}

/// <summary>
/// Identifies the data source that the relevance filter in GetRelevantFilter selects.
/// </summary>
public sealed class SourceableRelevantContext
{
    [JsonPropertyName("createdDatasourceId")]
    public int CreatedDatasourceId { get; set; }
}
