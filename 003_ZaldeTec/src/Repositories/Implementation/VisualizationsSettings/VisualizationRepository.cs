/*
 * Stores Visualization entities and converts them to and from VisualizationRepositoryModel through
 * VisualizationMapper. Listing and creation run inside trace-event log scopes, and creation opens
 * a nested scope around the save itself. A missing row is reported in three ways: get and update
 * return null, and delete throws InvalidOperationException. Paged reads return entities directly
 * and sort by search text or by link to an application.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.VisualizationsSettings;

public sealed class VisualizationRepository : IVisualizationRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// Opens the named trace scopes that wrap list and create. The other methods do not use it.
    /// </summary>
    private ITraceEventsLogger<TraceEventsLog> _traceLogger;
    
    public VisualizationRepository(ZaldeTecDatabaseContext db, ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _db = db;
        _traceLogger = traceLogger;
    }

    public async Task<List<VisualizationRepositoryModel>> GetAllWhereAsync(VisualizationRepositoryFilter filter, CancellationToken cToken = default)
    {
        using var tScope = _traceLogger.DeriveTraceEventsLogScope("VisualizationRepository.GetAllWhereAsync");
        
        // The filter is applied in the database query, and the results are mapped to models in
        // memory after they are loaded.
        var entities = await _db.Visualizations
            .AsNoTracking()
            .AsQueryable()
            .ApplyFilter(filter)
            .ToListAsync(cToken);
        
        return entities.Select(p =>
        {
            return VisualizationMapper.MapToVisualizationRepositoryModel(p);
        }).ToList();
    }

    public async Task<VisualizationRepositoryModel> CreateAsync(VisualizationRepositoryModel model, CancellationToken cToken = default)
    {
        using var tScope = _traceLogger.DeriveTraceEventsLogScope("VisualizationRepository.CreateAsync");
        
        var entity = VisualizationMapper.MapToVisualizationEntity(model);

        // This inner scope times only the timestamp, the Add and the save, nested inside the
        // method's outer scope.
        using (_traceLogger.DeriveTraceEventsLogScope("Persist visualization"))
        {
            entity.DateCreated = DateTime.UtcNow; 
            _db.Visualizations.Add(entity);
            await _db.SaveChangesAsync(cToken);
        }
        
        // Mapped after the save, so the model reflects the entity as it stands once
        // SaveChangesAsync has run.
        return VisualizationMapper.MapToVisualizationRepositoryModel(entity);
    }

    public async Task<VisualizationRepositoryModel> UpdateAsync(int id, VisualizationRepositoryModel model, CancellationToken cToken = default)
    {
        var dbEntity = await _db.Visualizations
            .FirstOrDefaultAsync(f => f.Id == id, cToken);

        if (dbEntity is null)
        {
            return null;
        }

        // The model is turned into a new, untracked entity. Its Id is forced to the route id and
        // it gets a UTC DateModified. The mapper then copies it onto the tracked dbEntity, which
        // is what SaveChangesAsync persists.
        var newEntity = VisualizationMapper.MapToVisualizationEntity(model);
        newEntity.DateModified = DateTime.UtcNow;
        newEntity.Id = id;

        VisualizationMapper.UpdateFromVisualization(dbEntity, newEntity);

        await _db.SaveChangesAsync(cToken);

        return VisualizationMapper.MapToVisualizationRepositoryModel(dbEntity);
    }

    public async Task<VisualizationRepositoryModel> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        var visualization = await _db.Visualizations
            .AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == id, cToken);

        if (visualization is null)
        {
            return null;
        }

        return VisualizationMapper.MapToVisualizationRepositoryModel(visualization);
    }

    public async Task DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        var visualization = await _db.Visualizations
            .FirstOrDefaultAsync(f => f.Id == id, cToken);

        if (visualization is null)
        {
            // A missing id is an exception here, unlike the null returned by GetByIdAsync and
            // UpdateAsync.
            throw new InvalidOperationException($"Visualization with id {id} not found.");
        }

        _db.Visualizations.Remove(visualization);
        await _db.SaveChangesAsync(cToken);
    }

    public async Task<Core.Query.PagedList<Visualization>> GetPagedAsync(VisualizationPagedFilter filter, CancellationToken cToken = default)
    {
        var items = _db.Visualizations.AsNoTracking();

        if (string.IsNullOrEmpty(filter.SearchText))
        {
            // Descending on a bool puts visualizations linked to an application whose ExternalId
            // equals filter.ApplicationId first, then sorts by Id ascending. For example, with ids
            // 1, 2 and 3 where only 3 is linked, the order is 3, 1, 2. OwnerIds is not applied in
            // this branch.
            items = items.OrderByDescending(x=>x.Applications.Select(y=>y.ExternalId).Contains(filter.ApplicationId)).ThenBy(x=>x.Id);
        }
        else
        {
            // Matches SearchText against Name and Description together with OwnerIds, then orders
            // by Id ascending so that paging is stable.
            items = items
                .AddFilters(["Name", "Description"], filter.SearchText, filter.OwnerIds)
                .OrderBy(x => x.Id);
        }

        return await items.ToPagedListAsync(filter, cToken);
    }
}
