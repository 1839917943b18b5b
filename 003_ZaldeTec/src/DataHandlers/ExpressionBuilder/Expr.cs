/*
 * Expr wraps a piece of SQL text and converts implicitly to string, so builders can pass
 * expressions wherever text is expected. FilterTypeExtension groups filter kinds and checks each
 * filter's expected argument count. It also escapes values into LIKE patterns and parses raw text
 * into typed literals through a data-type expression builder.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using System.Globalization;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public sealed record Expr(string Expression)
{
    public override string ToString() => Expression;

    /// <summary>
    /// A null Expr converts to a null string instead of throwing.
    /// </summary>
    public static implicit operator string?(Expr? expr) => expr?.ToString();
}

public static class FilterTypeExtension
{
    /// <summary>
    /// The backslash must be replaced before % and _, or the backslashes added for those symbols
    /// would be doubled again.
    /// </summary>
    private static readonly Dictionary<string, string> _specialSymbols = new()
    {
        { "\\", "\\\\" },
        { "%", "\\%" },
        { "_", "\\_" },
    };

    public static bool IsPatternFilter(this FilterType filter) => filter is FilterType.like or FilterType.notlike or FilterType.starts or FilterType.notstarts or FilterType.ends or FilterType.notends;

    public static bool IsCompareFilter(this FilterType filter) => filter is FilterType.gt or FilterType.gteq or FilterType.lt or FilterType.lteq or FilterType.between;

    private static string ReplaceSpecialSymbolsForPatternFilter(string filterPattern) => _specialSymbols.Aggregate(filterPattern, (s, kvp) => s.Replace(kvp.Key, kvp.Value));

    public static string BuildSqlLikePattern(this FilterType filterType, string value)
    {
        // For example, like with "50%_a" is escaped to 50\%\_a and wrapped as %50\%\_a%.
        value = ReplaceSpecialSymbolsForPatternFilter(value);
        // Any filter type outside the six pattern kinds matches no arm and throws
        // SwitchExpressionException.
        return filterType switch
        {
            FilterType.like or FilterType.notlike => "%" + value + "%",
            FilterType.starts or FilterType.notstarts => value + "%",
            FilterType.ends or FilterType.notends => "%" + value,
        };
    }

    /// <summary>
    /// Booleans accept an integer, where non-zero means true, or true/false text. Numeric and
    /// decimal values accept a comma as the decimal separator and both become doubles. Every
    /// failure, including unsupported types, is rethrown as ArgumentException carrying the caught
    /// exception's InnerException.
    /// </summary>
    public static Expr Literal(this IBasicDataTypesExpressionBuilder provider, DataSetFieldDataType fieldType, string value)
    {
        try
        {
            return fieldType switch
            {
                DataSetFieldDataType.Boolean => provider.Boolean(int.TryParse(value, out int intValue) ? intValue != 0 : bool.Parse(value)),
                DataSetFieldDataType.Numeric => provider.Number(double.Parse(value.Replace(",", "."), CultureInfo.InvariantCulture)),
                DataSetFieldDataType.Decimal => provider.Number(double.Parse(value.Replace(",", "."), CultureInfo.InvariantCulture)),
                DataSetFieldDataType.Time => provider.Time(DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, out var timeValue) ? TimeOnly.FromDateTime(timeValue.DateTime) : TimeOnly.Parse(value)),
                DataSetFieldDataType.DateTime => provider.DateTime(value.Replace("'", "").ToDateTime() ?? throw new ArgumentException($"Value '{value}' must be valid {fieldType}")),
                DataSetFieldDataType.Date => provider.Date(DateOnly.FromDateTime(value.Replace("'", "").ToDateTime() ?? throw new ArgumentException($"Value '{value}' must be valid {fieldType}"))),
                DataSetFieldDataType.String => provider.String(value),
                _ => throw new NotSupportedException($"Can't create literal for type '{fieldType}'")
            };
        }
        catch (Exception e)
        {
            throw new ArgumentException($"Value '{value}' must be valid {fieldType}", e.InnerException);
        }
    }

    /// <summary>
    /// Returns whether the filter's arity equals condition. A filter type not listed in the switch
    /// throws SwitchExpressionException instead of returning false.
    /// </summary>
    public static bool ArgumentsCount(this FilterType filter, FilterArguments condition)
    {
        var actual = filter switch
        {
            FilterType.like => FilterArguments.One,
            FilterType.notlike => FilterArguments.One,
            FilterType.starts => FilterArguments.One,
            FilterType.notstarts => FilterArguments.One,
            FilterType.ends => FilterArguments.One,
            FilterType.notends => FilterArguments.One,
            FilterType.@in => FilterArguments.Many,
            FilterType.notin => FilterArguments.Many,
            FilterType.isnull => FilterArguments.Zero,
            FilterType.@notnull => FilterArguments.Zero,
            FilterType.eq => FilterArguments.One,
            FilterType.neq => FilterArguments.One,
            FilterType.gt => FilterArguments.One,
            FilterType.lt => FilterArguments.One,
            FilterType.gteq => FilterArguments.One,
            FilterType.lteq => FilterArguments.One,
            FilterType.between => FilterArguments.Two,
            FilterType.notnullstrict => FilterArguments.Zero,
            FilterType.isowner => FilterArguments.Zero,
            FilterType.hasprivileges => FilterArguments.Zero,
        };

        return actual == condition;
    }
}
