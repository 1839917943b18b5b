using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Repositories.Implementation.EmailReports;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Exppression;

public sealed class NestedExpressionReferenceRepository(ZaldeTecDatabaseContext db) : INestedExpressionReferenceRepository
{
    private readonly ZaldeTecDatabaseContext _db = db;

    public async Task<OperationResult<List<NestedExpressionReferenceRepositoryModel>>> GetAllWhereAsync(NestedExpressionReferenceRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // Loads both linked expressions with each row, runs the filtered query, and only then
            // maps the rows to models in memory, so the mapping adds nothing to the SQL.
            return OperationResult.Success((await _db.NestedExpressionReferences
                .AsNoTracking()
                .Include(x => x.Child)
                .Include(x => x.Parent)
                .ApplyFilter(filter)
                .ToListAsync(cToken)).Select(s =>
                {
                    return new NestedExpressionReferenceRepositoryModel()
                    {
                        Id = s.Id,
                        ParentId = s.ParentId,
                        ChildId = s.ChildId,
                        Parent = s.Parent,
                        Child = s.Child
                    };
                }).ToList());
        }
        catch (Exception ex)
        {
            return OperationResult.Error<List<NestedExpressionReferenceRepositoryModel>>(ex);
        }
    }

    public async Task<OperationResult<NestedExpressionReferenceRepositoryModel>> CreateAsync(NestedExpressionReferenceRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // Only the two ids are copied. The model's Id, Parent and Child are not used for the
            // insert.
            var add = new NestedExpressionReference()
            {
                ParentId = entity.ParentId,
                ChildId = entity.ChildId
            };

            await _db.NestedExpressionReferences.AddAsync(add, cToken);

            await _db.SaveChangesAsync(cToken);

            // The Id is read back after SaveChangesAsync, once EF has set the new row's key.
            // Copying it earlier would return the value the entity started with.
            entity.Id = add.Id;

            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<NestedExpressionReferenceRepositoryModel>(ex);
        }
    }

    public async Task<OperationResult<IEnumerable<NestedExpressionReferenceRepositoryModel>>> CreateRangeAsync(IEnumerable<NestedExpressionReferenceRepositoryModel> models, CancellationToken cToken = default)
    {
        try
        {
            // Select is lazy, so the entities are created when AddRangeAsync enumerates it. They
            // are not kept, so the returned models keep the Id values they came in with.
            var add = models.Select(x => new NestedExpressionReference()
            {
                ParentId = x.ParentId,
                ChildId = x.ChildId
            });

            await _db.NestedExpressionReferences.AddRangeAsync(add, cToken);

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(models);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<IEnumerable<NestedExpressionReferenceRepositoryModel>>(ex);
        }
    }

    public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // The row is queried with tracking, and Remove then marks that tracked entity for
            // deletion. An unknown id returns NotFound before anything is saved.
            var nestedExpressionReference = await _db.NestedExpressionReferences.FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (nestedExpressionReference == null)
            {
                return OperationResult.NotFound();
            }

            _db.NestedExpressionReferences.Remove(nestedExpressionReference);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult> DeleteRangeWhereAsync(NestedExpressionReferenceRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // Matching rows are loaded with tracking so that RemoveRange can delete all of them in
            // one SaveChangesAsync call.
            var nestedExpressionReferences = await _db.NestedExpressionReferences
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // A filter that matches no rows returns NotFound and saves nothing, so callers can
            // tell "nothing deleted" apart from success.
            if (nestedExpressionReferences.Count == 0)
            {
                return OperationResult.NotFound();
            }

            _db.NestedExpressionReferences.RemoveRange(nestedExpressionReferences);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
}
