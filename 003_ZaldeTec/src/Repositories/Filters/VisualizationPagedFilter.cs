/*
 * Carries page number and size, search text, an application identifier and optional owner
 * identifiers for paged visualization queries.
 */
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Repositories.Filters;

public sealed record VisualizationPagedFilter : IQueryPaging
{
    public int? PageNumber { get; init; }
    public int? PageSize { get; init; }
    public string? SearchText { get; init; }
    public Guid ApplicationId { get; init; }
    public IEnumerable<string>? OwnerIds { get; init; }
}
