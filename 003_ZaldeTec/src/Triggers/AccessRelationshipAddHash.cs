/*
 * Fills in the Hash of an AccessRelationship just before Entity Framework Core saves it, through
 * the EntityFrameworkCore.Triggered before-save hook, and logs how long that step took. The hash
 * is computed by HashFunction.ComputeSHA512 over the entity itself.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.Triggered;
using Microsoft.Extensions.Logging;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;

namespace ZaldeTec.Triggers;

/// <summary>
/// Автоматически проставляет отпечаток перед сохранением
/// </summary>
[System.Obsolete("Obsolete")]
public class AccessRelationshipAddHash : IBeforeSaveTrigger<AccessRelationship>
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly ILogger<AccessRelationshipAddHash> _logger;

    public AccessRelationshipAddHash(ZaldeTecDatabaseContext dbContext, ILogger<AccessRelationshipAddHash> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public Task BeforeSave(ITriggerContext<AccessRelationship> context, CancellationToken cancellationToken)
    {
        var sw = new Stopwatch();
        sw.Start();
        var access = context.Entity;
        // Only a hash that is still null is set, so an entity that already has one keeps it on
        // later saves. A null entity is skipped.
        if (access is not null && access.Hash is null)
            access.Hash = HashFunction.ComputeSHA512(access);
        sw.Stop();
        _logger.LogInformation("Время выполнения запроса {BeforeSaveName} - [{SwElapsedMilliseconds}] мс", nameof(BeforeSave), sw.ElapsedMilliseconds);
        return Task.CompletedTask;
    }
}
