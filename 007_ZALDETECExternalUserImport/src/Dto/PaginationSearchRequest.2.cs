/*
 * Bundles the inputs of a paged directory search. Connection, base and filter are required. Page
 * size defaults to 100, page count to null and the overall size limit to 5000.
 */
using System.DirectoryServices.Protocols;

namespace ZALDETEC.ExternalUserImport.Dto;

public record PaginationSearchRequest
{
    public required DirectoryConnection Connection { get; init; }
    public required string SearchBase { get; init; }
    public required string Filter { get; init; }
    public int PageSize { get; init; } = 100;
    public int? PageCount { get; init; } = null;
    public int SearchSizeLimit { get; init; } = 5000;
}
