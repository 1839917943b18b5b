/*
 * Describes a paged directory list request: optional page number, page size, search text, sort
 * orders and filters over AdminPageDirectoryDto. It satisfies IFullRequest, so generic query code
 * can handle it without knowing about directories.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.DirectoriesDTOs;

namespace ZaldeTec.ViewModels.Directory;

public record DirectoryPageRequest(int? PageNumber, int? PageSize, string? SearchText, DirectoryOrdering[]? Sort, DirectoryFilter? Filters) : IFullRequest<AdminPageDirectoryDto, DirectoryFilter, DirectoryOrdering>
{
    /// <summary>
    /// Free-text search is matched against the Name and Description properties of each directory
    /// DTO.
    /// </summary>
    public IEnumerable<System.Linq.Expressions.Expression<System.Func<ZaldeTec.DTOs.DirectoriesDTOs.AdminPageDirectoryDto, string>>> GetSearchProperties()
        => this.Props(
                x => x.Name,
                x => x.Description
            );
}
