/*
 * Translates the nullable filter request models of the external data source listing into core
 * query filters. Each To...Filter method returns null when the request filter is null. Otherwise
 * it builds the core filter by running every operator field through a TryGetValue check: an
 * operator with no value becomes an empty Option, and one with a value becomes an Option holding
 * it. Integer, string and date values pass through unchanged. The data source type filter instead
 * converts each external type value to DataSourceType with ToEnum, item by item for the array
 * operators.
 */
using System;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources;

internal static class ExternalDataSourceFilterModelsMapper
{
    /// <summary>
    /// Keeps the two cases apart: an operator the request did not supply gives an empty Option,
    /// while a supplied one is wrapped exactly as it came, null included.
    /// </summary>
    private static Option<T> ToOption<T>(this ExternalDataSourceFilterOptionRequest<T> option)
    {
        return option.TryGetValue(out var value) 
            ? new Option<T>(value) 
            : new Option<T>();
    }

    internal static PropertyFilter<int> ToIntegerFilter(this ExternalDataSourceIntegerFilterRequest? filter)
    {
        // A null request yields a null filter, not a filter whose options are all empty.
        return filter is null ? null : new PropertyFilter<int>
        {
            Equal = ToOption(filter.Equal),
            NotEqual = ToOption(filter.NotEqual),
            Greater = ToOption(filter.Greater),
            Less = ToOption(filter.Less),
            ContainsIn = ToOption(filter.ContainsIn),
            NotContainsIn = ToOption(filter.NotContainsIn)
        };
    }

    internal static StringFilter ToStringFilter(this ExternalDataSourceStringFilterRequest? filter)
    {
        // Besides the six comparison operators shared with the integer filter, the string filter
        // carries the text-matching operators, each mapped onto the field of the same name.
        return filter is null ? null : new StringFilter
        {
            Equal = ToOption(filter.Equal),
            NotEqual = ToOption(filter.NotEqual),
            Greater = ToOption(filter.Greater),
            Less = ToOption(filter.Less),
            ContainsIn = ToOption(filter.ContainsIn),
            NotContainsIn = ToOption(filter.NotContainsIn),
            Contains = ToOption(filter.Contains),
            StrictContains = ToOption(filter.StrictContains),
            StartsWith = ToOption(filter.StartsWith),
            StrictStartsWith = ToOption(filter.StrictStartsWith),
            EqualsIgnoreCase = ToOption(filter.EqualsIgnoreCase),
            EndsWith = ToOption(filter.EndsWith),
            NotEndsWith = ToOption(filter.NotEndsWith),
            NotContains = ToOption(filter.NotContains),
            NotStartsWith = ToOption(filter.NotStartsWith),
        };
    }

    internal static PropertyFilter<DataSourceType?> ToDataSourceTypeFilter(
        this ExternalDataSourceTypeFilterRequest? filter)
    {
        // Uses the two helpers below instead of ToOption because the external type must be
        // converted to DataSourceType. Greater and Less are converted the same way as Equal.
        return filter is null ? null : new PropertyFilter<DataSourceType?>
        {
            Equal = filter.Equal.ToDataSourceTypeOption(),
            NotEqual = filter.NotEqual.ToDataSourceTypeOption(),
            Greater = filter.Greater.ToDataSourceTypeOption(),
            Less = filter.Less.ToDataSourceTypeOption(),
            ContainsIn = filter.ContainsIn.ToDataSourceTypeArrayOption(),
            NotContainsIn = filter.NotContainsIn.ToDataSourceTypeArrayOption()
        };
    }

    internal static NullableOrderFilter<DateOnly> ToNullableDateFilter(
        this ExternalDataSourceNullableDateFilterRequest? filter)
    {
        // Between is handled inline: when present, its From and To are copied in that order into a
        // new Between<DateOnly>, and a missing Between gives an empty Option.
        return filter is null ? null : new NullableOrderFilter<DateOnly>
        {
            Equal = ToOption(filter.Equal),
            NotEqual = ToOption(filter.NotEqual),
            Greater = ToOption(filter.Greater),
            Less = ToOption(filter.Less),
            ContainsIn = ToOption(filter.ContainsIn),
            NotContainsIn = ToOption(filter.NotContainsIn),
            LessThen = ToOption(filter.LessThen),
            LessThenOrEqual = ToOption(filter.LessThenOrEqual),
            GreaterThen = ToOption(filter.GreaterThen),
            GreaterThenOrEqual = ToOption(filter.GreaterThenOrEqual),
            Between = filter.Between.TryGetValue(out var between)
                ? new Option<Between<DateOnly>>(new Between<DateOnly>(between.From, between.To))
                : new Option<Between<DateOnly>>()
        };
    }

    private static Option<DataSourceType?> ToDataSourceTypeOption(
        this ExternalDataSourceFilterOptionRequest<ExternalDataSourceType?> option)
    {
        // A present option holding null stays a present Option with a null DataSourceType, so an
        // explicit null is not lost; only a missing option becomes empty.
        return option.TryGetValue(out var value)
            ? new Option<DataSourceType?>(value?.ToEnum<DataSourceType>())
            : new Option<DataSourceType?>();
    }

    private static Option<DataSourceType?[]> ToDataSourceTypeArrayOption(
        this ExternalDataSourceFilterOptionRequest<ExternalDataSourceType?[]> option)
    {
        // A null array gives an Option holding null. Otherwise each element is converted on its
        // own and null elements stay null, so a two-element input of one type and a null yields a
        // two-element array whose second item is null.
        return option.TryGetValue(out var value)
            ? new Option<DataSourceType?[]>(value?.Select(value => value?.ToEnum<DataSourceType>()).ToArray())
            : new Option<DataSourceType?[]>();
    }
}
