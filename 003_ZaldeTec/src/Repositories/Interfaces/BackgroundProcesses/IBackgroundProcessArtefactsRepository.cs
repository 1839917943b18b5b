/*
 * Declares only create and update for background process artefacts, working on the
 * BackgroundProcessArtefact database entity itself and wrapping each result in OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.BackgroundProcesses;

namespace ZaldeTec.Repositories.Interfaces.BackgroundProcesses;

/// <summary>
/// Data access for background process artefacts.
/// </summary>
public interface IBackgroundProcessArtefactsRepository
{
    Task<OperationResult<BackgroundProcessArtefact>> CreateAsync(BackgroundProcessArtefact entity, CancellationToken cToken = default);

    Task<OperationResult<BackgroundProcessArtefact>> UpdateAsync(int id, BackgroundProcessArtefact entity, CancellationToken cToken = default);
}
