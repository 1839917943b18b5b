/*
 * Fetches a TOut by an int id, where TOut must implement IRepositoryModel<TId>.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.Interfaces;

public interface IGetByIdRepositoryModel<TId, TOut>
    where TOut : IRepositoryModel<TId>
{
    Task<TOut> GetByIdAsync(
        int id,
        CancellationToken cToken = default);
}
