/*
 * Supports create, filtered list and delete by id. Create and delete wrap the
 * ApplicationVisualization entity in an OperationResult, while the filtered list returns bare
 * repository models.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Interfaces.VisualizationsSettings;

/// <summary>
/// Data access for the links between applications, users and visualizations.
/// </summary>
public interface IApplicationVisualizationRepository
{
    /// <summary>
    /// Takes a repository model but returns the entity.
    /// </summary>
    Task<OperationResult<ApplicationVisualization>> CreateAsync(ApplicationVisualizationRepositoryModel model, CancellationToken cToken = default);

    Task<List<ApplicationVisualizationRepositoryModel>> GetAllWhereAsync(ApplicationVisualizationRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<ApplicationVisualization>> DeleteByIdAsync(int id, CancellationToken cToken = default);
}
