/*
 * Declares theme operations for the admin page: get, create, update and delete a theme by integer
 * id, each wrapped in an operation result, plus a paged list of admin theme responses.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.Theme.AdminPage;

namespace ZaldeTec.Services.Interfaces;

public interface IAdminPageThemesService
{
    Task<IOperationResult<Theme>> GetAsync(int id, CancellationToken cToken = default);
    Task<IOperationResult<Theme>> CreateAsync(ThemeDTO theme, CancellationToken cToken = default);
    /// <summary>
    /// Unlike its siblings, this returns the concrete OperationResult type.
    /// </summary>
    Task<OperationResult<ZaldeTec.Core.Query.PagedList<ThemeAdminResponse>>> GetAllThemesWithPaginationAsync(BasePaginator basePaginator, CancellationToken cToken = default);
    Task<IOperationResult<Theme>> UpdateAsync(int id, ThemeDTO theme, CancellationToken cToken = default);
    Task<IOperationResult<Theme>> DeleteAsync(int id, CancellationToken cancellationToken = default);
}
