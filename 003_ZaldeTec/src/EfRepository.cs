/*
 * Generic Entity Framework Core data access for entities keyed by TId, using the context passed to
 * the constructor. Create, update and delete save at once through SaveChangesAsync. Reads either
 * use FindAsync or hand back the set itself. Each method wraps its outcome in an OperationResult,
 * and NotFound is returned when the key matches no row.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using System.Linq.Expressions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.DbContext;

public class EfRepository<T, TId> 
    where T : class, IEntity<TId>
    where TId : IEquatable<TId>
{
    private readonly ZaldeTecDatabaseContext _db;

    public EfRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    public virtual async Task<IOperationResult<T>> CreateAsync(T entity,
        CancellationToken cancellationToken = default)
    {
        await _db.AddAsync(entity, cancellationToken);
        await _db.SaveChangesAsync(cancellationToken);

        return OperationResult.Success(entity);
    }

    public virtual async Task<IOperationResult<T>> UpdateAsync(
        TId id,
        T entity,
        CancellationToken cancellationToken = default)
    {
        // Existence is checked with a query rather than Find, so nothing is loaded into the change
        // tracker before the supplied entity is attached.
        var isPresent = await _db.Set<T>()
                .AnyAsync(x => x.Id.Equals(id), cancellationToken);

        if(!isPresent)
        {
            return OperationResult.NotFound(entity);
        }
        
        // The id argument overrides any Id the entity carries, and Update then marks that row
        // modified so every mapped property is written.
        entity.Id = id;
        _db.Update(entity);
        await _db.SaveChangesAsync(cancellationToken);

        return OperationResult.Success(entity);
    }

    public virtual async Task<IOperationResult<T>> GetAsync(TId id,
        CancellationToken cancellationToken = default)
    {
        // FindAsync checks entities the context already tracks before it queries, and it gives
        // null when no row has this key.
        var entity = await _db.Set<T>().FindAsync(new object[] { id }, cancellationToken);

        if(entity == default(T))
        {
            return OperationResult.NotFound(entity);
        }
        
        return OperationResult.Success(entity);
    }

    public virtual async Task<IOperationResult<T>> DeleteAsync(TId id,
        CancellationToken cancellationToken = default)
    {
        var entity = await _db.Set<T>()
            .FindAsync(new object[] { id }, cancellationToken);
        if(entity == null)
        {
            return OperationResult.NotFound(entity);
        }

        _db.Remove(entity);
        await _db.SaveChangesAsync(cancellationToken);

        return OperationResult.Success(entity);
    }

    public virtual IOperationResult<IQueryable<T>> GetAll()
    {
        return OperationResult.Success(_db.Set<T>());
    }

    public virtual IOperationResult<IEnumerable<T>> GetAll(
        Func<T, bool> predicate)
    {
        // Because the argument is a Func rather than an Expression, this binds to
        // Enumerable.Where, so the predicate runs in memory over rows read from the set.
        return OperationResult.Success(_db.Set<T>().Where(predicate));
    }

    public virtual Task SaveAsync(CancellationToken cancellationToken = default)
    {
        return _db.SaveChangesAsync(cancellationToken);
    }
}
