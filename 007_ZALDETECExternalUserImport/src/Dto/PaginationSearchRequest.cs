using System.DirectoryServices.Protocols;

namespace ZALDETEC.ExternalUserImport.Dto;

/// <summary>
///     DTO for Pagination search request.
/// </summary>
public record PaginationSearchRequest
{
    /// <summary>
    /// The directory connection.
    /// </summary>
    public required DirectoryConnection Connection { get; init; }

    /// <summary>
    ///  The search base.
    /// </summary>
    public required string SearchBase { get; init; }

    /// <summary>
    /// The filter to apply.
    /// </summary>
    public required string Filter { get; init; }

    /// <summary>
    /// The page size.
    /// </summary>
    public int PageSize { get; init; } = 100;

    /// <summary>
    /// The maximum number of pages to search.
    /// </summary>
    public int? PageCount { get; init; }

    /// <summary>
    /// The maximum number of records to search.
    /// </summary>
    public int SearchSizeLimit { get; init; } = 5000;
}
