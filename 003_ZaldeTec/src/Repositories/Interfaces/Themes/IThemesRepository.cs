/*
 * Contract for themes that works on the Theme entity, with every call wrapped in an
 * OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Repositories.Implementation.Themes;

namespace ZaldeTec.Repositories.Interfaces.Themes;

/// <summary>
/// Data access for themes.
/// </summary>
public interface IThemesRepository
{
    Task<OperationResult<Theme>> GetByIdAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Create takes a ThemeDTO, while update takes a Theme entity.
    /// </summary>
    Task<OperationResult<Theme>> CreateAsync(ThemeDTO entity, CancellationToken cToken = default);

    Task<OperationResult<Theme>> UpdateAsync(int id, Theme entity, CancellationToken cToken = default);

    /// <summary>
    /// Delete's result is typed with Theme rather than being bare.
    /// </summary>
    Task<OperationResult<Theme>> DeleteByIdAsync(int id, CancellationToken cToken = default);

    Task<OperationResult<List<Theme>>> GetAllWhereAsync(ThemesRepositoryFilter filter, CancellationToken cToken = default);
}
