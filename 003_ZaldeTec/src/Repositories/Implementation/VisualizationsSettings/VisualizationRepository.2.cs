/*
 * Stores and fetches Visualization rows through the injected database context and wraps each
 * outcome in an OperationResult. A private AutoMapper instance turns rows into repository models
 * for filtered lists and copies incoming values onto tracked rows during updates. Create stamps
 * DateCreated and update stamps DateModified with UTC time before saving. Most methods catch
 * exceptions and return an error result, but CreateAsync writes the exception to the console and
 * rethrows it.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.VisualizationsSettings;

public sealed class VisualizationRepository(ZaldeTecDatabaseContext db)
    : IVisualizationRepository
{
    /// <summary>
    /// Built once per repository instance. The self-map lets UpdateAsync copy one Visualization
    /// onto another, and ReverseMap also allows mapping a repository model back to an entity.
    /// </summary>
    private readonly IMapper _localMapper = new MapperConfiguration(cfg =>
    {
        cfg.CreateMap<Visualization, Visualization>();
        cfg.CreateMap<Visualization, VisualizationRepositoryModel>().ReverseMap();
    }).CreateMapper();

    public async Task<
        OperationResult<List<VisualizationRepositoryModel>>
    > GetAllWhereAsync(VisualizationRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // ApplyFilter runs on the untracked query before ToListAsync loads it, and the loaded
            // rows are then mapped to repository models.
            var data = await db
                .Visualizations.AsNoTracking()
                .AsQueryable()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            return OperationResult.Success(
                _localMapper.Map<List<VisualizationRepositoryModel>>(data)
            );
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<Visualization>> CreateAsync(
        Visualization entity,
        CancellationToken cToken = default
    )
    {
        try
        {
            entity.DateCreated = DateTime.UtcNow;
            db.Visualizations.Add(entity);
            await db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            // Unlike the other methods, the exception reaches the caller after being written to
            // the console, so no error result is returned.
            Console.WriteLine(ex);
            throw;
        }
    }

    public async Task<OperationResult<Visualization>> UpdateAsync(
        int id,
        Visualization entity,
        CancellationToken cToken = default
    )
    {
        try
        {
            var dbEntity = await db.Visualizations.FirstOrDefaultAsync(
                f => f.Id == id,
                cToken
            );

            if (dbEntity is null)
                return OperationResult.NotFound(entity);

            // The timestamp and id are set on the incoming entity before mapping, so the self-map
            // carries them onto the tracked row. Forcing Id to the argument keeps the row's key: a
            // call with id 7 and an entity whose Id is 0 still updates row 7.
            entity.DateModified = DateTime.UtcNow;
            entity.Id = id;
            _localMapper.Map(entity, dbEntity);
            // Update marks the whole tracked row as modified, so every mapped column is written,
            // not just the ones that changed.
            _ = db.Visualizations.Update(dbEntity);
            await db.SaveChangesAsync(cToken);

            return OperationResult.Success(dbEntity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<Visualization?>> GetByIdAsync(
        int id,
        CancellationToken cToken = default
    )
    {
        try
        {
            // This lookup is tracked, unlike the no-tracking query in GetAllWhereAsync.
            var entity = await db.Visualizations.FirstOrDefaultAsync(
                f => f.Id == id,
                cToken
            );

            return entity is not null
                ? OperationResult.Success(entity)
                : OperationResult.NotFound();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<Visualization>> DeleteByEntityAsync(
        Visualization entity,
        CancellationToken cToken = default
    )
    {
        try
        {
            // The row is found by the incoming entity's Id alone, and the success result returns
            // the caller's object, not the removed row.
            var dbEntity = await db.Visualizations.FirstOrDefaultAsync(
                f => f.Id == entity.Id,
                cToken
            );

            if (dbEntity is null)
                return OperationResult.NotFound(entity);

            db.Visualizations.Remove(dbEntity);
            await db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public OperationResult<IQueryable<Visualization>> GetAllQueryable()
    {
        try
        {
            // Returns an unexecuted query over the set for callers to compose and run. Errors in
            // that query appear when it is enumerated, not inside this catch.
            return OperationResult.Success(db.Visualizations.AsQueryable());
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
}
