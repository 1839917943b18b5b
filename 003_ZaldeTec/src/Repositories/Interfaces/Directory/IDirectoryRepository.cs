/*
 * Contract to fetch one directory by id, with the model wrapped in an OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Interfaces.Directory;

/// <summary>
/// Data access for directory.
/// </summary>
public interface IDirectoryRepository
{
    Task<OperationResult<DirectoryRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default);
}
