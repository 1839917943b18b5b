/*
 * Invalidates three cache regions after an EF Core save that touched one of the listed entity
 * types. Before the save, CaptureChanges copies the added, modified or deleted entries of those
 * types into a pooled array held in instance fields. After a successful save, those entries are
 * turned into application-id tags, and each cache removes the matching tags. If any captured
 * entity carries no application id, every cache is cleared instead. A failed save or an empty
 * capture only returns the array, so the captured state lives in the fields between the "saving"
 * hook and the "saved" hook of one save.
 */
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Infrastructure.Extensions;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.DbContext.Interceptors.DTO;
using ZaldeTec.Database.Entities.SectionAccess;

using System.Runtime.CompilerServices;
using System.Buffers;

namespace ZaldeTec.Database.DbContext.Interceptors;

public sealed class InvalidateCacheInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// The three region caches are always handled together: each one is either fully cleared or
    /// purged by the same tags.
    /// </summary>
    private readonly IEnumerable<ICacheService> _caches;
    /// <summary>
    /// Rented from the shared ArrayPool and possibly longer than needed: only the first _count
    /// slots hold captured entries. It is null whenever nothing is captured.
    /// </summary>
    private ChangedEntry[]? _buffer;
    private int _count;

    public InvalidateCacheInterceptor(ICacheProvider cacheProvider)
    {
        _caches = new[]
        {
            cacheProvider.GetCache(CacheRegionNames.DB_CONTEXT),
            cacheProvider.GetCache(CacheRegionNames.HANDLED_EXPRESSION_LIST_CONFIGS),
            cacheProvider.GetCache(CacheRegionNames.HANDLED_FORMULA_CONFIGS)
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsRelevantState(EntityState state)
        => state == EntityState.Added ||
           state == EntityState.Deleted ||
           state == EntityState.Modified;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsRelevantEntityType(object entity)
        => entity is ExpressionApplicationReference
           or Expression
           or ModelRelationshipBase
           or EtlTable
           or EtlTableField
           or DashboardItemField
           or DashboardItemDimension
           or DashboardItemMeasure
           or ApplicationDataSet
           or Application
           or Restriction
           or DataSource
           or SectionAccessTableRelationship;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ClearCaptured()
    {
        if (_buffer is not null)
        {
            Array.Clear(_buffer, 0, _count);
            ArrayPool<ChangedEntry>.Shared.Return(_buffer);
            _buffer = null;
        }
        _count = 0;
    }

    private void CaptureChanges(Microsoft.EntityFrameworkCore.DbContext context)
    {
        // Releases any capture left over from an earlier save that reached neither the saved hook
        // nor the failed hook.
        ClearCaptured();

        var buffer = ArrayPool<ChangedEntry>.Shared.Rent(32);
        var count = 0;

        foreach (var entry in context.ChangeTracker.Entries())
        {
            if (IsRelevantState(entry.State) &&
                IsRelevantEntityType(entry.Entity))
            {
                // Growth doubles the actual rented length: if Rent(32) returned 32 slots, the 33rd
                // entry rents at least 64, copies the 32 entries, then clears and returns the old
                // array.
                if (count >= buffer.Length)
                {
                    var newBuffer = ArrayPool<ChangedEntry>.Shared.Rent(buffer.Length << 1);
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    Array.Clear(buffer, 0, buffer.Length);
                    ArrayPool<ChangedEntry>.Shared.Return(buffer);
                    buffer = newBuffer;
                }

                buffer[count++] = new ChangedEntry(entry, entry.State);
            }
        }

        // Nothing was written to this array, so it goes back uncleared and _buffer stays null,
        // which makes the saved hooks skip invalidation.
        if (count == 0)
        {
            ArrayPool<ChangedEntry>.Shared.Return(buffer);
            _buffer = null;
            _count = 0;
            return;
        }

        _buffer = buffer;
        _count = count;
    }

    // ================= SYNC =================

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        // A missing context captures nothing, but any previous capture is still discarded.
        if (eventData.Context is { } context)
            CaptureChanges(context);
        else
            ClearCaptured();

        return base.SavingChanges(eventData, result);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        // A non-null _buffer always holds at least one entry, because CaptureChanges keeps _buffer
        // null when the count is zero.
        if (_buffer is { Length: > 0 })
        {
            try
            {
                // A call with no arguments binds to the parameterless Task overload rather than
                // the ValueTask one with an optional token.
                InvalidateCacheAsync().GetSynchronousResult();
            }
            finally
            {
                // The array is returned even when a cache call throws. The exception still
                // propagates, so base.SavedChanges is then not reached.
                ClearCaptured();
            }
        }
        else
        {
            ClearCaptured();
        }

        return base.SavedChanges(eventData, result);
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        // When the save fails, the captured entries are dropped and no cache is touched.
        ClearCaptured();

        base.SaveChangesFailed(eventData);
    }

    // ================= ASYNC =================

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        if (eventData.Context is { } context)
            CaptureChanges(context);
        else
            ClearCaptured();

        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        if (_buffer is { Length: > 0 })
        {
            try
            {
                await InvalidateCacheAsync(cancellationToken);
            }
            finally
            {
                ClearCaptured();
            }
        }
        else
        {
            ClearCaptured();
        }

        // The base result is produced only after invalidation has finished.
        return await base.SavedChangesAsync(eventData, result, cancellationToken);
    }

    public override Task SaveChangesFailedAsync(
        DbContextErrorEventData eventData,
        CancellationToken cancellationToken = default)
    {
        ClearCaptured();

        return base.SaveChangesFailedAsync(eventData, cancellationToken);
    }

    // ================= CORE =================

    private async Task InvalidateCacheAsync()
    {
        if (_buffer is null || _count == 0)
            return;

        var info = CollectApplicationIds();

        // A single captured entity of a type with no application id forces a full clear of all
        // three caches.
        if (info.HasGlobalTag)
        {
            foreach (var cache in _caches)
                await cache.ClearAsync();

            return;
        }

        // Each cache removes the entries tagged with the affected application ids, passed as
        // strings.
        foreach (var cache in _caches)
            await cache.RemoveByTagAsync(info.ApplicationIds);
    }

    private async ValueTask InvalidateCacheAsync(CancellationToken cancellationToken = default)
    {
        if (_buffer is null || _count == 0)
            return;

        var info = CollectApplicationIds();

        if (info.HasGlobalTag)
        {
            foreach (var cache in _caches)
                await cache.ClearAsync(cancellationToken);

            return;
        }

        foreach (var cache in _caches)
            await cache.RemoveByTagAsync(info.ApplicationIds, cancellationToken);
    }

    /// <summary>
    /// Example: saving an Application with Id X together with a Restriction whose ApplicationId is
    /// X yields the set {X}, since the HashSet removes duplicates. Adding one modified EtlTable to
    /// the same save returns (true, null).
    /// </summary>
    private (bool HasGlobalTag, HashSet<string>? ApplicationIds) CollectApplicationIds()
    {
        HashSet<string> appIds = new(_count);

        for (var i = 0; i < _count; i++)
        {
            var entry = _buffer![i];

            switch (entry.Entry.Entity)
            {
                case Application app:
                    appIds.Add(app.Id.ToString());
                    break;

                case Restriction res:
                    appIds.Add(res.ApplicationId.ToString());
                    break;

                case ModelRelationshipBase rel:
                    appIds.Add(rel.ApplicationId.ToString());
                    break;

                case ApplicationDataSet dataSet:
                    appIds.Add(dataSet.ApplicationId.ToString());
                    break;

                default:
                    // Returns at the first entry with no application id; later entries are never
                    // read.
                    return (true, null);
            }
        }

        return (false, appIds);
    }
}
