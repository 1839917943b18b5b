/*
 * Offers create, read, update and delete operations on themes. It also looks up a theme the caller
 * can access and a default or system theme.
 */
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces;

public interface IUserThemesService
{
    Task<IOperationResult<Theme>> GetAsync(int id, CancellationToken cToken = default);
    Task<IOperationResult<List<Theme>>> GetAllThemesAsync(CancellationToken cToken = default);
    Task<IOperationResult<Theme>> CreateAsync(ThemeDTO theme, CancellationToken cToken = default);
    Task<IOperationResult<Theme>> UpdateAsync(int id, ThemeDTO theme, CancellationToken cToken = default);
    Task<IOperationResult<Theme>> DeleteAsync(int id, CancellationToken cToken = default);
    Task<IOperationResult<Theme>> GetAccessibleThemeAsync(int themeId, CancellationToken cToken = default);
    /// <summary>
    /// Unlike the other members, this returns a bare Theme rather than an operation result, so
    /// failure cannot come back as a result value.
    /// </summary>
    Task<Theme> GetDefaultOrSystemThemeAsync(CancellationToken cToken = default);
}
