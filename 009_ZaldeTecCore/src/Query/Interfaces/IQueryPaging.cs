/*
 * Page number and page size, both as nullable ints.
 */
namespace ZaldeTec.Core.Query.Interfaces;

public interface IQueryPaging
{
    int? PageNumber { get; }
    int? PageSize { get; }
}
