/*
 * Converts the external user-page filter request shapes into the core query filter types by
 * wrapping each external option in an Option<T>, leaving unset ones empty. The string, boolean and
 * nullable-date converters each return null for a null request and use the private ToOption helper
 * to copy each operator. Two more converters move a multi-value string filter between two forms.
 * One is a single Contains string joined by a separator, the other is a collection of filters with
 * one Contains each, so both can describe the same set of values.
 */
using System.Linq;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;

namespace ZaldeTec.ViewModels.Users.External.PostUsers.Mappers;

internal static class ExternalUserPageFilterModelsMapper
{
    /// <summary>
    /// Returns an empty Option when the external option holds no value and a filled one otherwise,
    /// so an operator the caller never set stays unset in the core filter instead of becoming a
    /// default value.
    /// </summary>
    private static Option<T> ToOption<T>(this ExternalUserPageFilterOption<T> option)
    {
        if (!option.TryGetValue(out var value))
        {
            return new();
        }

        return new(value);
    }

    /// <summary>
    /// Only the Contains operator is kept: its text is split on separator and each piece becomes
    /// its own filter. For example, Contains "A, B" with ", " gives two filters with Contains "A"
    /// and "B". Without Contains the result has an empty Filters array, not null.
    /// </summary>
    internal static ExternalUserPageStringCollectionFilterRequest ToStringCollectionFilter(
        this ExternalUserPageStringFilterRequest filter,
        string separator)
    {
        if (filter is null)
        {
            return null;
        }

        ExternalUserPageStringCollectionFilterRequest collectionFilter = new()
        {
            Filters = filter.Contains.TryGetValue(out var valueString)
                ? valueString.Split(separator).Select(value => new ExternalUserPageStringFilterRequest
                {
                    Contains = new ExternalUserPageFilterOption<string>(value)
                }).ToArray()
                : []
        };

        return collectionFilter;
    }

    /// <summary>
    /// A non-null sourceFilter takes precedence and is converted as is. Otherwise the Contains
    /// values of the collection are joined with separator, skipping null entries and entries
    /// without Contains. For example, "A" and "B" with ", " give Contains "A, B", and no values at
    /// all give an empty Contains.
    /// </summary>
    internal static StringFilter ToSourceStringFilter(
        this ExternalUserPageStringCollectionFilterRequest collectionFilter,
        ExternalUserPageStringFilterRequest sourceFilter,
        string separator)
    {
        if (sourceFilter is not null)
        {
            return sourceFilter.ToStringFilter();
        }

        if (collectionFilter?.Filters is null)
        {
            return null;
        }

        string[] values = collectionFilter.Filters
            .Where(filter => filter is not null && filter.Contains.HasValue)
            .Select(filter => filter.Contains.GetValue()).ToArray();

        StringFilter filter = new()
        {
            Contains = values.Length == 0 ? new() : new(string.Join(separator, values))
        };

        return filter;
    }

    /// <summary>
    /// All fifteen operators are copied through ToOption, so the core filter carries exactly the
    /// operators the request set.
    /// </summary>
    internal static StringFilter ToStringFilter(this ExternalUserPageStringFilterRequest filter)
    {
        if (filter is null)
        {
            return null;
        }

        StringFilter stringFilter = new()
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
            NotStartsWith = filter.NotStartsWith.ToOption()
        };

        return stringFilter;
    }

    /// <summary>
    /// The six comparison and membership operators are copied one to one through ToOption.
    /// </summary>
    internal static PropertyFilter<bool> ToBooleanFilter(this ExternalUserPageBooleanFilterRequest filter)
    {
        if (filter is null)
        {
            return null;
        }

        PropertyFilter<bool> booleanFilter = new()
        {
            Equal = filter.Equal.ToOption(),
            NotEqual = filter.NotEqual.ToOption(),
            Greater = filter.Greater.ToOption(),
            Less = filter.Less.ToOption(),
            ContainsIn = filter.ContainsIn.ToOption(),
            NotContainsIn = filter.NotContainsIn.ToOption()
        };

        return booleanFilter;
    }

    /// <summary>
    /// Only Between is carried over, with its From and To used to build the range inside the
    /// Option; an unset Between leaves the core filter's Between empty.
    /// </summary>
    internal static NullableDateFilter ToNullableDateFilter(this ExternalUserPageNullableDateFilterRequest filter)
    {
        if (filter is null)
        {
            return null;
        }

        NullableDateFilter nullableDateFilter = new()
        {
            Between = filter.Between.TryGetValue(out var valueBetween)
            ? new(new(valueBetween.From, valueBetween.To))
            : new()
        };

        return nullableDateFilter;
    }
}
