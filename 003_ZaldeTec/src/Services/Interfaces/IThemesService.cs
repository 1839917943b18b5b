/*
 * Declares create, read, update and delete for themes keyed by integer ID. Each call accepts a
 * cancellation token and returns an operation result, which carries the Theme except on delete.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.ThemeDTOs;

namespace ZaldeTec.Services.Interfaces;

public interface IThemesService
{
	Task<IOperationResult<Theme>> GetThemeAsync(int id, CancellationToken cToken = default);

	Task<IOperationResult<Theme>> CreateThemeAsync(ThemeDTO theme, CancellationToken cToken = default);

	Task<IOperationResult<Theme>> UpdateThemeAsync(int id, ThemeDTO theme, CancellationToken cToken = default);

	Task<IOperationResult> DeleteThemeAsync(int id, CancellationToken cToken = default);
}
