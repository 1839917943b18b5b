/*
 * Fetches one Dashboard by primary key with Entity Framework Core and turns each outcome into an
 * operation result for the caller. The context is supplied once through the constructor and shared
 * by every call. GetAsync maps a found row to Success, an absent key to NotFound, and any
 * exception to Error, so callers branch on the result instead of catching.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Querying;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Repositories.Dashboards;

public class DashboardsRepository : IRepository<Dashboard, Dashboard>
{
    /// <summary>
    /// Set only in the constructor; its lifetime is controlled by whoever created it, not by this
    /// repository.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;

    public DashboardsRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<IOperationResult<Dashboard>> GetAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // The key is passed as a one-element object array because FindAsync takes composite
            // keys as an ordered list of values; tracked entities are returned without querying.
            var dashboard = await _db.Set<Dashboard>().FindAsync(new object[] { id }, cToken);

            // When nothing matches, dashboard is null, and that null is what NotFound receives.
            return dashboard != null
                ? OperationResult.Success(dashboard)
                : OperationResult.NotFound<Dashboard>(dashboard);
        }
        catch (Exception ex)
        {
            // A cancelled token makes FindAsync throw, which ends up here as an Error result just
            // like a database failure.
            return OperationResult.Error<Dashboard>(ex);
        }
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<Dashboard>> CreateAsync(Dashboard entity, CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<Dashboard>> DeleteAsync(int id, CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<Dashboard>> DeleteAsync(Dashboard entity, CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<IEnumerable<Dashboard>>> GetAllAsync(CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<Dashboard>> UpdateAsync(int id, Dashboard entity, CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }
}
