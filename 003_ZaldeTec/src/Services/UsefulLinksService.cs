/*
 * Create, read, update and delete for useful link records over an EF Core context, with each
 * outcome wrapped in an operation result. Writes save at once, while the two listing methods
 * return deferred queries.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Services;

public sealed class UsefulLinksService(ZaldeTecDatabaseContext db)
{
    public async Task<IOperationResult<UsefulLink>> CreateAsync(UsefulLink entity)
    {
        await db.AddAsync(entity);
        await db.SaveChangesAsync();
        return OperationResult.Success(entity);
    }

    public async Task<IOperationResult<UsefulLink>> UpdateAsync(int id, UsefulLink entity)
    {
        // Update marks the entity Modified, so saving one with no matching row would fail; this
        // check returns not-found instead.
        if (!await db.UsefulLinks.AnyAsync(x => x.Id == id)) return OperationResult.NotFound<UsefulLink>(entity);
        
        // The id argument overrides any Id carried in the body.
        entity.Id = id;
        db.Update(entity);
        await db.SaveChangesAsync();
        return OperationResult.Success(entity);
    }

    public async Task<IOperationResult<UsefulLink>> GetAsync(int id)
    {
        var entity = await db.UsefulLinks.FindAsync(id);
        return entity == null ? OperationResult.NotFound(entity) : OperationResult.Success(entity);
    }

    public async Task<IOperationResult<UsefulLink>> DeleteAsync(int id)
    {
        var entity = await db.UsefulLinks.FindAsync(id);
        if (entity == null) return OperationResult.NotFound(entity);
        db.Remove(entity);
        await db.SaveChangesAsync();
        return OperationResult.Success(entity);
    }

    /// <summary>
    /// Tracked and deferred; nothing runs until enumerated.
    /// </summary>
    public IOperationResult<IQueryable<UsefulLink>> GetAll() => OperationResult.Success(db.UsefulLinks);

    /// <summary>
    /// Untracked, so edits to these results are never saved.
    /// </summary>
    public IOperationResult<IQueryable<UsefulLink>> GetOnlyEnabledLinks()
        => OperationResult.Success(db.UsefulLinks.AsNoTracking().Where(x => x.IsEnabled));
}
