/*
 * Commit and rollback helpers for an optional EF Core transaction. With null they return a
 * completed task, so callers can run the same code whether or not a transaction was opened.
 */
using Microsoft.EntityFrameworkCore.Storage;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class IDbContextTransactionExtensions
{
    public static Task CommitIfNotNullAsync(this IDbContextTransaction? transaction, CancellationToken cToken = default)
        => transaction == null ? Task.CompletedTask : transaction.CommitAsync(cToken);

    public static Task RollbackIfNotNullAsync(this IDbContextTransaction? transaction, CancellationToken cToken = default)
        => transaction == null ? Task.CompletedTask : transaction.RollbackAsync(cToken);
}
