/*
 * Deletes a file only when the System.Transactions transaction it is enlisted in commits. Prepare
 * votes to roll back if the cancellation token has fired. Rollback and InDoubt only acknowledge
 * the outcome and leave the file in place.
 */
using Microsoft.Extensions.Logging;

using System.Transactions;

namespace ZaldeTec.Core.Infrastructure.TransactionsInfrastructure.Distributed.Enlistments;

public class FileDeletionEnlistment<T>(string filePath, ILogger<T> logger, CancellationToken cToken) : IEnlistmentNotification
{
    private readonly string _filePath = filePath;
    private readonly ILogger<T> _logger = logger;
    private readonly CancellationToken _cToken = cToken;
    
    public void Prepare(PreparingEnlistment preparingEnlistment)
    {
        if(_cToken.IsCancellationRequested)
        {
            preparingEnlistment.ForceRollback();
            return;
        }
        
        preparingEnlistment.Prepared();
    }
    
    public void Rollback(Enlistment enlistment)
    {
        enlistment.Done();
    }
    
    public void InDoubt(Enlistment enlistment)
    {
        enlistment.Done();
    }

    /// <summary>
    /// If this method throws exception it causes process termination!<br />
    /// See <see href="https://learn.microsoft.com/en-us/dotnet/api/system.transactions.committabletransaction.commit?view=netframework-4.8.1#remarks">CommittableTransaction.Commit Method</see> for more info.
    /// </summary>
    public void Commit(Enlistment enlistment)
    {
        try
        {
            // A missing file is treated as already deleted; any deletion failure is logged rather
            // than thrown.
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"An unexpected error occurred while committing a distributed transaction.");
        }
        finally
        {
            // Done runs in finally so the transaction manager learns the enlistment finished even
            // after a logged failure.
            enlistment.Done();
        }
    }
}
