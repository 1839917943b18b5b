using System.Linq.Expressions;

namespace ZaldeTec.Core.Query.Interfaces;

/// <summary>
/// One sort key: the property selector and its direction (with null placement).
/// </summary>
public sealed record PropertySort<T>(SortDirection Direction, Expression<Func<T, object>> Expression);
