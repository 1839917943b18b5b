/*
 * Starts Entity Framework Core transactions for one DbContext type, with or without a System.Data
 * isolation level, in plain and IfNotExists forms.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// T must derive from DbContext.
/// </summary>
public interface ITransactionManager<T>
    where T : DbContext
{
    Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cToken = default);
    Task<IDbContextTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cToken = default);
    Task<IDbContextTransaction> BeginTransactionIfNotExistsAsync(CancellationToken cToken = default);
    Task<IDbContextTransaction> BeginTransactionIfNotExistsAsync(IsolationLevel isolationLevel, CancellationToken cToken = default);
}
