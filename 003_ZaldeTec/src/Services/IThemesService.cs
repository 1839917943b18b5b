/*
 * Theme create, read, update and delete by int id. Create and update take a ThemeDTO and return
 * the Theme in an operation result, while delete returns a result with no value.
 */
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Models;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services;

public interface IThemesService
{
    Task<IOperationResult<Theme>> GetThemeAsync(int id, CancellationToken cToken = default);

    Task<IOperationResult<Theme>> CreateThemeAsync(ThemeDTO theme, CancellationToken cToken = default);

    Task<IOperationResult<Theme>> UpdateThemeAsync(int id, ThemeDTO theme, CancellationToken cToken = default);

    Task<IOperationResult> DeleteThemeAsync(int id, CancellationToken cToken = default);
}
