/*
 * Loads one DashboardItem by its integer key through the injected Entity Framework Core context
 * and reports the outcome as an operation result, so lookup failures never escape as exceptions.
 * The constructor stores the context, and GetAsync reads through it. A found entity becomes
 * Success, a missing key becomes NotFound, and any exception thrown during the lookup becomes
 * Error.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Querying;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Repositories.Dashboards;

public class DashboardItemsRepository : IRepository<DashboardItem, DashboardItem>
{
    /// <summary>
    /// Every call on this instance uses this one context, which comes from the constructor; the
    /// repository never disposes it.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;

    public DashboardItemsRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<IOperationResult<DashboardItem>> GetAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // FindAsync first checks entities this context already tracks and queries the database
            // only on a miss, so an item loaded earlier through the same context returns without a
            // round trip.
            var dashboardItem = await _db.Set<DashboardItem>().FindAsync(new object[] { id }, cToken);

            // On the NotFound branch dashboardItem is always null, so that result carries a null
            // value.
            return dashboardItem != null
                ? OperationResult.Success(dashboardItem)
                : OperationResult.NotFound<DashboardItem>(dashboardItem);
        }
        catch (Exception ex)
        {
            // Database errors and cancellation through cToken both arrive here and reach the
            // caller as an Error result instead of a thrown exception.
            return OperationResult.Error<DashboardItem>(ex);
        }
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<DashboardItem>> CreateAsync(DashboardItem entity, CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<DashboardItem>> DeleteAsync(int id, CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<DashboardItem>> DeleteAsync(DashboardItem entity, CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<DashboardItem>> UpdateAsync(int id, DashboardItem entity, CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }

    [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
    public Task<IOperationResult<IEnumerable<DashboardItem>>> GetAllAsync(CancellationToken cToken = default)
    {
        throw new NotImplementedException();
    }
}
