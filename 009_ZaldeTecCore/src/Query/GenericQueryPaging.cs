using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Core.Query;

/// <summary>
/// Paging values built in code (not taken from a request), e.g. the column page of the access audit.
/// </summary>
public sealed record GenericQueryPaging : IQueryPaging
{
    public int? PageNumber { get; init; }

    public int? PageSize { get; init; }
}
