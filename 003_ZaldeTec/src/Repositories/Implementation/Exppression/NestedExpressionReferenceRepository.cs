/*
 * Stores and queries links between a parent expression and a child expression. Rows are turned
 * into NestedExpressionReferenceRepositoryModel objects when read, and models are turned back into
 * entities when written. Reads load both ends of each link and filter through
 * NestedExpressionReferenceRepositoryFilter. Writes add or remove rows and save at once on the
 * injected context. Most methods catch exceptions and return them as OperationResult errors, but
 * DeleteRangeWhereAsync lets them reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Exppression
{
    /// <summary>
    ///     Репризиторий <see cref="Database.Entities.DataConfigs.NestedExpressionReference"/>
    /// </summary>
    public sealed class NestedExpressionReferenceRepository
        : INestedExpressionReferenceRepository,
          IWhereFilterRepository<NestedExpressionReferenceRepositoryFilter,
                                 int,
                                 OperationResult<List<NestedExpressionReferenceRepositoryModel>>>,
          ICreateRepository<NestedExpressionReferenceRepositoryModel,
                            int,
                            OperationResult<NestedExpressionReferenceRepositoryModel>>,
          IDeleteRepositoryById<OperationResult>,
          IDeleteRangeWhereRepository<NestedExpressionReferenceRepositoryFilter>,
          ICreateRangeRepository<NestedExpressionReferenceRepositoryModel,
                                 int,
                                 OperationResult<IEnumerable<NestedExpressionReferenceRepositoryModel>>>
    {
        private readonly ZaldeTecDatabaseContext _db;

        public NestedExpressionReferenceRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
        }

        /// <inheritdoc />
        public async Task<OperationResult<List<NestedExpressionReferenceRepositoryModel>>> GetAllWhereAsync(NestedExpressionReferenceRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                // Parent and Child are included because the model below exposes both, and without
                // Include they would stay null on these untracked rows. Filtering on ParentTitle
                // or ChildTitle still works after Include, because EF turns navigation access
                // inside the filter into a join.
                var items = await _db.NestedExpressionReferences.AsNoTracking()
                    .Include(x => x.Child)
                    .Include(x => x.Parent)
                    .ApplyFilter(filter)
                    .ToListAsync(cToken);

                // The rows are loaded first and mapped in memory, so each model receives the
                // loaded Parent and Child entity objects themselves.
                return OperationResult.Success(items.Select(s => new NestedExpressionReferenceRepositoryModel
                {
                    Id = s.Id,
                    ParentId = s.ParentId,
                    ChildId = s.ChildId,
                    Parent = s.Parent,
                    Child = s.Child,
                })
                .ToList());
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult<NestedExpressionReferenceRepositoryModel>> CreateAsync(NestedExpressionReferenceRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                // Only ParentId and ChildId are copied, so any Id, Parent or Child set on the
                // model is ignored for the insert.
                Database.Entities.DataConfigs.NestedExpressionReference add = new()
                {
                    ParentId = entity.ParentId,
                    ChildId = entity.ChildId
                };

                await _db.NestedExpressionReferences.AddAsync(add, cToken);
                await _db.SaveChangesAsync(cToken);

                // The key read from add after saving is written back into the caller's model, so
                // the returned model is the argument itself with its Id set.
                entity.Id = add.Id;

                return OperationResult.Success(entity);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult<IEnumerable<NestedExpressionReferenceRepositoryModel>>> CreateRangeAsync(IEnumerable<NestedExpressionReferenceRepositoryModel> models, CancellationToken cToken = default)
        {
            try
            {
                // Select is lazy, so the entities are built while AddRangeAsync enumerates models.
                // A single SaveChangesAsync then writes the whole batch. The method returns the
                // input models, not the new entities.
                var addModels = models.Select(x => new Database.Entities.DataConfigs.NestedExpressionReference
                {
                    ParentId = x.ParentId,
                    ChildId = x.ChildId
                });

                await _db.NestedExpressionReferences.AddRangeAsync(addModels, cToken);
                await _db.SaveChangesAsync(cToken);

                return OperationResult.Success(models);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        /// <inheritdoc />
        public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // This query is tracked, so the found instance can be passed straight to Remove. A
                // missing id returns NotFound and nothing is saved.
                var reference = await _db.NestedExpressionReferences.FirstOrDefaultAsync(f => f.Id == id, cToken);
                if (reference is null)
                {
                    return OperationResult.NotFound();
                }

                _db.NestedExpressionReferences.Remove(reference);
                await _db.SaveChangesAsync(cToken);

                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        /// <inheritdoc />
        public async Task DeleteRangeWhereAsync(NestedExpressionReferenceRepositoryFilter filter, CancellationToken cToken = default)
        {
            // All matching rows are loaded before they are deleted. With no matches the method
            // returns early and saves nothing.
            var collection = await _db.NestedExpressionReferences.ApplyFilter(filter).ToListAsync(cToken);
            if (collection.Count == 0)
            {
                return;
            }

            _db.NestedExpressionReferences.RemoveRange(collection);
            await _db.SaveChangesAsync(cToken);
        }
    }
}
