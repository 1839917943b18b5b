using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.Enums;
using ZaldeTec.DataHandlers.QueryParameters;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// Read-only view of a built query. Each member takes its meaning from the matching QueryBuilder
/// member. CTEs maps names to nested read-only queries, so a query can be walked down through its
/// CTEs.
/// </summary>
public interface IReadOnlyQuery
{
    /// <summary>
    /// Готовая строка запроса
    /// </summary>
    string StringRepresentation { get; }

    /// <summary>
    /// Строка комментария к запросу
    /// </summary>
    string Comment { get; }

    /// <inheritdoc cref="QueryBuilder.CTEs"/>
    ReadOnlyDictionary<string, ReadOnlyQuery> CTEs { get; }

    /// <inheritdoc cref="QueryBuilder.SelectElements"/>
    ReadOnlyDictionary<string, string> SelectElements { get; }

    /// <inheritdoc cref="QueryBuilder.OuterQuery"/>
    string OuterQuery { get; }

    /// <inheritdoc cref="QueryBuilder.SelectPart"/>
    string SelectPart { get; }

    /// <inheritdoc cref="QueryBuilder.FromPart"/>
    string FromPart { get; }

    /// <inheritdoc cref="QueryBuilder.WherePart"/>
    string WherePart { get; }

    /// <inheritdoc cref="QueryBuilder.GroupByPart"/>
    string GroupByPart { get; }

    /// <inheritdoc cref="QueryBuilder.HavingPart"/>
    string HavingPart { get; }

    /// <inheritdoc cref="QueryBuilder.OrderByPart"/>
    string OrderByPart { get; }

    /// <inheritdoc cref="QueryBuilder.LimitPart"/>
    string LimitPart { get; }

    /// <inheritdoc cref="QueryBuilder.Options"/>
    string Options { get; }

    /// <inheritdoc cref="QueryBuilder.QueryParameters"/>
    List<QueryParameter> QueryParameters { get; }
}
