using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.VisualizationsSettings;

namespace ZaldeTec.Repositories.Interfaces.VisualizationsSettings;

/// <summary>
/// Data access for application visualization.
/// </summary>
public interface IApplicationVisualizationRepository
{
    Task<OperationResult<ApplicationVisualization>> CreateAsync(ApplicationVisualization entity, CancellationToken cToken = default);

    Task<OperationResult<List<ApplicationVisualization>>> GetAllWhereAsync(ApplicationVisualizationRepositoryFilter filter, CancellationToken cToken = default);
}
