/*
 * Converts the external request's filter models into the core query filter types. Each conversion
 * returns null for a null request, so a filter that was not sent stays absent. Otherwise every
 * operation goes through ToOption, which turns a set request option into a filled Option and an
 * unset one into an empty Option.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;
using Filter = ZaldeTec.Core.Query.Filters;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets;

internal static class ExternalDataSetPageFilterModelsMapper
{
    #region ExternalDataSet to object

    /// <summary>
    /// TryGetValue decides which constructor runs. An unset option uses the parameterless Option
    /// constructor, so the default that TryGetValue leaves in value is never passed on.
    /// </summary>
    private static Option<T> ToOption<T>(this ExternalDataSetPageFilterOption<T> option)
        => option.TryGetValue(out var value) ? new(value) : new();

    /// <summary>
    /// Copies all fifteen string operations one to one. Any operation the request left unset
    /// becomes an empty Option in the core filter.
    /// </summary>
    internal static Filter.StringFilter? ToStringFilter(this ExternalDataSetPageStringFilterRequest? filter)
        => filter is not null
            ?
            new()
            {
                Equal = filter.Equal.ToOption(),
                NotEqual = filter.NotEqual.ToOption(),
                Greater = filter.Greater.ToOption(),
                Less = filter.Less.ToOption(),
                ContainsIn = filter.ContainsIn.ToOption(),
                NotContainsIn = filter.NotContainsIn.ToOption(),
                Contains = filter.Contains.ToOption(),
                StrictContains = filter.StrictContains.ToOption(),
                StartsWith = filter.StartsWith.ToOption(),
                StrictStartsWith = filter.StrictStartsWith.ToOption(),
                EqualsIgnoreCase = filter.EqualsIgnoreCase.ToOption(),
                EndsWith = filter.EndsWith.ToOption(),
                NotEndsWith = filter.NotEndsWith.ToOption(),
                NotContains = filter.NotContains.ToOption(),
                NotStartsWith = filter.NotStartsWith.ToOption(),
            }
            : null;

    /// <summary>
    /// Maps only the six comparison and set operations, and keeps the element type as int?.
    /// </summary>
    internal static Filter.PropertyFilter<int?>? ToNullableIntegerFilter(
        this ExternalDataSetPageNullableIntegerFilterRequest? filter
    )
        => filter is not null
            ?
            new Filter.PropertyFilter<int?>
            {
                Equal = filter.Equal.ToOption(),
                NotEqual = filter.NotEqual.ToOption(),
                Greater = filter.Greater.ToOption(),
                Less = filter.Less.ToOption(),
                ContainsIn = filter.ContainsIn.ToOption(),
                NotContainsIn = filter.NotContainsIn.ToOption(),
            }
            : null;

    /// <summary>
    /// Only Between is carried over. If Between is null or its option is unset, the filter holds an
    /// empty Option. Otherwise From and To are wrapped into one range value inside a filled Option,
    /// so a request with a From and a To becomes a single option holding both ends.
    /// </summary>
    internal static Filter.NullableDateFilter? ToNullableDateFilter(
        this ExternalDataSetPageNullableDateFilterRequest? filter
    )
        => filter is not null
            ?
            new()
            {
                Between = filter.Between is { } value
                    && value.TryGetValue(out var between)
                        ? new(new(between.From, between.To))
                        : new()
            }
            : null;

    #endregion ExternalDataSet to object
}
