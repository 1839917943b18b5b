namespace ZaldeTec.Core.Query.Interfaces;

/// <summary>
/// Common base of every <see cref="IQueryFilter{T}"/>, for code that takes a filter of any type.
/// </summary>
public interface IQueryFilter
{
}
