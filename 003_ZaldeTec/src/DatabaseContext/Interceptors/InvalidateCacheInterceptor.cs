/*
 * Clears the whole "DbContext" FusionCache before EF Core saves, whenever tracked changes touch
 * expressions, expression references, model relationships, data sets or data set fields, or modify
 * or delete application data sets. The sync and async save hooks run the same check, so
 * SaveChanges and SaveChangesAsync invalidate the cache alike.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.ModelRelationships;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.DatabaseContext.Interceptors;

public sealed class InvalidateCacheInterceptor(IFusionCacheProvider cacheProvider) : SaveChangesInterceptor
{
    private readonly IFusionCache _cache = cacheProvider.GetCache("DbContext");

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        InvalidateCache(eventData);

        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = new())
    {
        InvalidateCache(eventData);

        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void InvalidateCache(DbContextEventData eventData)
    {
        if (eventData.Context == null ||
            !eventData.Context.ChangeTracker.HasChanges())
            return;

        // The first group of types triggers on any added, modified or deleted entry, while
        // ApplicationDataSet triggers only when modified or deleted, so adding a new one leaves
        // the cache intact.
        var isCacheNeedChange = eventData.Context.ChangeTracker.Entries()
            .Where(x => x.Entity is Expression or ExpressionApplicationReference or ModelRelationshipBase or DataSet or DataSetField
                             && x.State is not EntityState.Unchanged ||

                        x.Entity is ApplicationDataSet &&
                        x.State is not (EntityState.Unchanged or EntityState.Added))
            .Any();

        // Clearing happens before the base save runs, so it takes effect even if the save then
        // fails.
        if (isCacheNeedChange)
            _cache.Clear();
    }
}
