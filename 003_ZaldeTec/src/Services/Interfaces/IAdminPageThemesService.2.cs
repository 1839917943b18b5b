/*
 * Declares create, read, paged search, update and delete for themes. Themes are identified by an
 * int id and written from a ThemeDTO.
 */
#nullable enable
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces;

public interface IAdminPageThemesService
{
    Task<IOperationResult<Theme>> GetAsync(int id, CancellationToken cToken = default);
    Task<IOperationResult<Theme>> CreateAsync(ThemeDTO theme, CancellationToken cToken = default);
    /// <summary>
    /// Returns the concrete OperationResult rather than IOperationResult like the other members. It
    /// takes searchText together with countOnPage and page.
    /// </summary>
    Task<OperationResult<PagedList<Theme>>> GetAllThemesWithPaginationAsync(string searchText, int countOnPage, int page, CancellationToken cToken = default);
    Task<IOperationResult<Theme>> UpdateAsync(int id, ThemeDTO theme, CancellationToken cToken = default);
    Task<IOperationResult<Theme>> DeleteAsync(int id, CancellationToken cancellationToken = default);
}
