/*
 * Holds per-column filters for a catalog listing and turns them into LINQ predicates over
 * SourceableViewModel. Each filter property is read from the request JSON under the same name the
 * view model uses for that column. GetFilters passes each filter to Bind together with a selector
 * for the matching view-model value. The type column is compared as text, so the static
 * constructor first works out the serialized names of the two known SourceableType members.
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
/// Фильтрация каталога
/// </summary>
public sealed class SourceableQueryFilter : IQueryFilter<SourceableViewModel>
{
    /// <summary>
    /// These hold the aliases that SourceableType members get under the "POSTSourceableAPI" tag.
    /// That is the same tag the view model's type property is serialized with, so the type filter
    /// compares against the text clients see.
    /// </summary>
    private static readonly string _datasetSourceableType;
    private static readonly string _datasourceSourceableType;

    static SourceableQueryFilter()
    {
        // Single throws if any enum member has no JsonEnumName attribute with this tag, or more
        // than one. Because this runs in a static constructor, that failure shows up as a
        // TypeInitializationException the first time the class is used.
        var enumSerializedDictionary = Enum.GetValues<SourceableType>()
                                           .ToImmutableSortedDictionary(st => st,
                                                st => st.GetAttributes<JsonEnumName>()
                                                        .Single(a => string.Equals(a.Tag, "POSTSourceableAPI", StringComparison.Ordinal))
                                                        .Alias);

        // The keys come from Enum.GetValues, so both lookups find an entry. The type selector in
        // GetFilters uses a nested conditional over these two cached strings, and any other
        // SourceableType is compared as "unknown".
        _datasetSourceableType            = enumSerializedDictionary[SourceableType.Dataset];
        _datasourceSourceableType         = enumSerializedDictionary[SourceableType.DataSource];
    }
    
    /// <inheritdoc />
    [JsonPropertyName("name")]
    public required StringFilter Name { get; init; }

    /// <inheritdoc />
    [JsonPropertyName("type")]
    public required StringFilter SourceableTypeValue { get; init; }

    /// <inheritdoc />
    [JsonPropertyName("description")]
    public required StringFilter Description { get; init; }

    /// <inheritdoc />
    [JsonPropertyName("ownerId")]
    public required StringFilter OwnerId { get; init; }

    /// <inheritdoc />
    [JsonPropertyName("ownerName")]
    public required StringFilter OwnerName { get; init; }

    /// <inheritdoc />
    [JsonPropertyName("dateCreated")]
    public required DateFilter DateCreated { get; init; }

    /// <inheritdoc />
    [JsonPropertyName("dateModified")]
    public required NullableDateFilter DateModified { get; init; }

    /// <inheritdoc />
    [JsonPropertyName("dataSourceType")]
    public required PropertyFilter<int?> DatasourceType { get; init; }

    /// <inheritdoc />
    [JsonPropertyName("dataSourceCategory")]
    public required PropertyFilter<int?> DatasourceCategory { get; init; }

    /// <summary>
    /// Получить результат фильтрации в формате пригодном для использования в LINQ-выражениях
    /// </summary>
    /// <returns>Фильтры: соответствие каждого фильтрующего выражения определенному полю</returns>
    public IEnumerable<Expression<Func<SourceableViewModel, bool>>> GetFilters()
        => this.Bind(filterContext =>
            filterContext.Add(SourceableTypeValue, sourceable =>  sourceable.SourceableType == SourceableType.Dataset
                                                                  ? _datasetSourceableType
                                                                  : sourceable.SourceableType == SourceableType.DataSource
                                                                      ? _datasourceSourceableType
                                                                      : "unknown")
               .Add(Name,             sourceable => sourceable.Name)
               .Add(Description,      sourceable => sourceable.Description)
               .Add(OwnerId,          sourceable => sourceable.OwnerId)
               .Add(OwnerName,        sourceable => sourceable.OwnerName)
               .Add(DateCreated,      sourceable => sourceable.DateCreated)
               .Add(DateModified,     sourceable => sourceable.DateModified)
               .Add(DatasourceType,   sourceable => (int?)sourceable.DatasourceType)
               .Add(DatasourceCategory, sourceable => (int?)sourceable.DatasourceCategory));
}
