namespace ZaldeTec.Core.Query.Interfaces;

/// <summary>
/// Common base of every <see cref="IQueryOrdering{T}"/>, for code that takes an ordering of any type.
/// </summary>
public interface IQueryOrdering
{
}
