using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Repositories
{


    /// <summary>
    /// Represents a base repository class for performing CRUD operations with Entity Framework Core.
    /// </summary>
    /// <typeparam name="T">The entity type.</typeparam>
    /// <typeparam name="TId">The type of the entity's primary key.</typeparam>
    public class EfRepository<T, TId> 
        where T : class, IEntity<TId> where TId : IEquatable<TId>
    {
        /// <summary>
        /// One context serves every call on this instance, so entities tracked by one call stay
        /// tracked for later ones until the context is disposed.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;

        /// <summary>
        /// Initializes a new instance of the <see cref="EfRepository{T, TId}"/> class.
        /// </summary>
        /// <param name="db">The instance of the database context.</param>
        public EfRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Creates a new entity of type <typeparamref name="T"/>.
        /// </summary>
        /// <param name="entity">The entity to create.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The created entity.</returns>
        public virtual async Task<IOperationResult<T>> CreateAsync(T entity, CancellationToken cancellationToken = default)
        {
            _db.Add(entity);
            await _db.SaveChangesAsync(cancellationToken);

            // The null-forgiving operator only silences the nullability warning; it does not check
            // anything at run time.
            return OperationResult.Success(entity)!;
        }

        /// <summary>
        /// Updates an existing entity of type <typeparamref name="T"/>.
        /// </summary>
        /// <param name="id">The entity identifier.</param>
        /// <param name="entity">The entity to update.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The updated entity.</returns>
        public virtual async Task<IOperationResult<T>> UpdateAsync(TId id, T entity, CancellationToken cancellationToken = default)
        {
            // Existence is checked with a query that does not load or track the row, so the Update
            // below attaches the caller's instance rather than clashing with an already tracked
            // copy.
            if (!await _db.Set<T>().AnyAsync(x => x.Id.Equals(id), cancellationToken))
                return OperationResult.NotFound(entity);

            // The id argument wins over any Id already set on the entity, so the route or key
            // supplied by the caller decides which row is written.
            entity.Id = id;
            // Update marks every property as modified, so all columns are written from this
            // instance, including ones the caller left at default values.
            _db.Update(entity);
            await _db.SaveChangesAsync(cancellationToken);

            return OperationResult.Success(entity)!;
        }

        /// <summary>
        /// Gets an entity of type <typeparamref name="T"/> by its identifier.
        /// </summary>
        /// <param name="id">The entity identifier.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The retrieved entity of type <typeparamref name="T"/>.</returns>
        public virtual async Task<IOperationResult<T>> GetAsync(TId id, CancellationToken cancellationToken = default)
        {
            // FindAsync returns an entity already tracked by this context without a round trip,
            // and queries the database only when none is tracked.
            var result = await _db.Set<T>().FindAsync(new object[] { id }, cancellationToken);

            if (result == null)
                return OperationResult.NotFound<T>(result);

            return OperationResult.Success(result)!;
        }

        /// <summary>
        /// Gets an entity of type <typeparamref name="T"/> by the predicate.
        /// This method uses FirstOrDefault() to get the first record that matches the filter.
        /// </summary>
        /// <param name="predicate">The predicate for filtering.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The retrieved entity of type <typeparamref name="T"/>.</returns>
        public virtual async Task<IOperationResult<T>> GetAsync(System.Linq.Expressions.Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        {
            // With no ordering applied, which row comes back when several match is up to the
            // database.
            var result = await _db.Set<T>().FirstOrDefaultAsync(predicate, cancellationToken);

            if (result == null)
                return OperationResult.NotFound<T>(result);

            return OperationResult.Success(result)!;
        }

        /// <summary>
        /// Deletes an entity of type <typeparamref name="T"/> by its identifier.
        /// </summary>
        /// <param name="id">The entity identifier.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The deleted entity.</returns>
        public virtual async Task<IOperationResult<T>> DeleteAsync(TId id, CancellationToken cancellationToken = default)
        {
            var result = await _db.Set<T>().FindAsync(new object[] { id }, cancellationToken);
            if (result == null)
                return OperationResult.NotFound<T>(result);

            // Reuses the entity overload, so an override of that overload also applies to deletes
            // by id.
            return await DeleteAsync(result, cancellationToken);
        }

        /// <summary>
        /// Deletes an entity of type <typeparamref name="T"/>.
        /// </summary>
        /// <param name="entity">The entity to delete.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The deleted entity.</returns>
        public virtual async Task<IOperationResult<T>> DeleteAsync(T entity, CancellationToken cancellationToken = default)
        {
            _db.Remove(entity);
            await _db.SaveChangesAsync(cancellationToken);
            return OperationResult.Success(entity)!;
        }

        /// <summary>
        /// Gets all entities as an IQueryable.
        /// </summary>
        /// <returns>IQueryable of entities.</returns>
        public virtual IOperationResult<IQueryable<T>> GetAll()
        {
            // The query is not executed here; callers can keep composing filters, ordering and
            // paging, which are then translated to SQL when enumerated.
            return OperationResult.Success(_db.Set<T>());
        }

        /// <summary>
        /// Gets all entities that match the predicate.
        /// </summary>
        /// <returns>Enumerable of matching entities.</returns>
        public virtual IOperationResult<IEnumerable<T>> GetAll(Func<T, bool> predicate)
        {
            // The predicate is a delegate, not an expression tree, so Where binds to the in-memory
            // overload: rows are read from the set and filtered on the client.
            return OperationResult.Success<IEnumerable<T>>(_db.Set<T>().Where(predicate));
        }

        /// <summary>
        /// Saves changes to the database.
        /// </summary>
        public virtual Task SaveAsync(CancellationToken cancellationToken = default)
        {
            // Needed when tracked entities were changed outside the methods above, which save on
            // their own.
            return _db.SaveChangesAsync(cancellationToken);
        }

    }
}
