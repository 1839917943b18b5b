/*
 * Immutable pair holding a tracked EF Core entry and the entity state it had at the moment it was
 * captured.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Database.DbContext.Interceptors.DTO;

internal readonly struct ChangedEntry(EntityEntry entry, EntityState originalState)
{
    public EntityEntry Entry { get; } = entry;
    public EntityState OriginalState { get; } = originalState;
}
