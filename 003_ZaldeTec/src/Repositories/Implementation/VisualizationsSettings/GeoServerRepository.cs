/*
 * Provides create, read, update and delete over the GeoServers set of the EF Core context. Every
 * method catches exceptions and returns them as OperationResult.Error instead of throwing. The
 * by-id read, update and delete return NotFound when no row has the id. Reads use no tracking.
 * Update loads a tracked row and relies on change tracking to write the copied fields.
 */
using ZaldeTec.Database.DbContext;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Repositories.Implementation.VisualizationsSettings;

public sealed class GeoServerRepository : IGeoServerRepository
{
    private readonly ZaldeTecDatabaseContext _db;

    public GeoServerRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    public async Task<OperationResult<GeoServer>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var response = await _db.GeoServers.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, cToken);

            return response == null ? OperationResult.NotFound<GeoServer>() : OperationResult.Success(response);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<GeoServer>(ex);
        }
    }

    public async Task<OperationResult<List<GeoServer>>> GetAllWhereAsync(IQueryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // Returns every GeoServer row, ordered newest first by DateCreated.
            return OperationResult.Success(await _db.GeoServers
                .OrderByDescending(x => x.DateCreated, OrderMode.Default)
                .AsNoTracking()
                .ToListAsync(cToken));
        }
        catch (Exception ex)
        {
            return OperationResult.Error<List<GeoServer>>(ex);
        }
    }

    public async Task<OperationResult<GeoServer>> CreateAsync(GeoServer entity, CancellationToken cToken = default)
    {
        try
        {
            // Any DateCreated the caller set is overwritten with the current UTC time before the
            // insert.
            entity.DateCreated = DateTime.UtcNow;
            _db.GeoServers.Add(entity);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<GeoServer>(ex);
        }
    }

    public async Task<OperationResult<GeoServer>> UpdateAsync(int id, GeoServer entity, CancellationToken cToken = default)
    {
        try
        {
            // The query is tracked, so the assignments below are detected and written by
            // SaveChangesAsync. With AsNoTracking the update would save nothing.
            var updateEntity = await _db.GeoServers.FirstOrDefaultAsync(gs => gs.Id == id, cToken);
            if (updateEntity == null)
            {
                return OperationResult.NotFound<GeoServer>();
            }

            // Eight fields are copied from the input, including DateCreated and DateModified
            // exactly as the caller supplies them. Id and any field not listed keep their stored
            // values.
            updateEntity.DateCreated = entity.DateCreated;
            updateEntity.DateModified = entity.DateModified;
            updateEntity.OwnerId = entity.OwnerId;
            updateEntity.OwnerName = entity.OwnerName;
            updateEntity.Type = entity.Type;
            updateEntity.Name = entity.Name;
            updateEntity.Description = entity.Description;
            updateEntity.ModifiedBy = entity.ModifiedBy;

            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(updateEntity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<GeoServer>(ex);
        }
    }

    public async Task<OperationResult<GeoServer>> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // A tracked load lets Remove delete this instance. An unknown id returns NotFound
            // before anything is saved.
            var entity = await _db.GeoServers.FirstOrDefaultAsync(gs => gs.Id == id, cToken);
            if (entity == null)
            {
                return OperationResult.NotFound<GeoServer>();
            }

            _db.Remove(entity);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<GeoServer>(ex);
        }
    }
}
