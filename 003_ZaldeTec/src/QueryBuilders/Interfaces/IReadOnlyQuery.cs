using System.Collections.ObjectModel;
using ZaldeTec.DataHandlers.QueryParameters;

namespace ZaldeTec.QueryBuilders.Interfaces;

/// <summary>
/// This interface describes external API of Query Builder's Query class.
/// By design, it must not provide access to the construction and modification of Query class.
/// </summary>
public interface IReadOnlyQuery
{
    string StringRepresentation { get; }
    string Comment { get; }
    /// <summary>
    /// Each CTE maps a string key to a nested read-only query, so queries can nest.
    /// </summary>
    ReadOnlyDictionary<string, ReadOnlyQuery> CTEs { get; }
    /// <summary>
    /// Select elements map one string to another and are exposed read-only.
    /// </summary>
    ReadOnlyDictionary<string, string> SelectElements { get; }
    string OuterQuery { get; }
    string SelectPart { get; }
    string FromPart { get; }
    string WherePart { get; }
    string GroupByPart { get; }
    string HavingPart { get; }
    string OrderByPart { get; }
    string LimitPart { get; }
    string Options { get; }
    List<QueryParameter> QueryParameters { get; }
}
