/*
 * Opens transactions on the injected context's database, with overloads that default the isolation
 * level to Unspecified. The IfNotExists variant starts a transaction only when none is active. A
 * null result means no new transaction was created and the existing one stays in control.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.Services.Interfaces;
using System.Data;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;

namespace ZaldeTec.Services
{
    public class TransactionManager<T> : ITransactionManager<T> where T : DbContext
    {
        private readonly T _dbContext;

        public TransactionManager(T dbContext)
        {
            _dbContext = dbContext;
        }

        public Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cToken = default)
        {
            return BeginTransactionAsync(IsolationLevel.Unspecified, cToken);
        }

        public Task<IDbContextTransaction> BeginTransactionAsync(IsolationLevel isolationLevel,
            CancellationToken cToken = default)
        {
            return _dbContext.Database.BeginTransactionAsync(isolationLevel, cToken);
        }

        public Task<IDbContextTransaction> BeginTransactionIfNotExistsAsync(CancellationToken cToken = default)
        {
            return BeginTransactionIfNotExistsAsync(IsolationLevel.Unspecified, cToken);
        }

        public async Task<IDbContextTransaction> BeginTransactionIfNotExistsAsync(IsolationLevel isolationLevel,
            CancellationToken cToken = default)
        {
            DatabaseFacade db = _dbContext.Database;

            // Both the context's own transaction and an ambient System.Transactions transaction
            // count as existing, so neither gets a nested transaction from this call.
            return db.CurrentTransaction is null && Transaction.Current is null
                ? await db.BeginTransactionAsync(isolationLevel, cToken)
                : null;
        }
    }
}
