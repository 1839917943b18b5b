/*
 * Reads and writes GeoServer connection settings through the EF Core context, keyed by GeoServerId
 * rather than by a separate row id. Each method wraps its database work in try/catch and returns
 * an OperationResult, so callers check the result instead of catching exceptions. Reads run with
 * AsNoTracking and include the related Server. Update and delete first load a tracked entity so
 * that SaveChangesAsync can persist the change or the removal.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;

namespace ZaldeTec.Repositories.Implementation.VisualizationsSettings;

public sealed class GeoServerSettingsRepository : IGeoServerSettingsRepository
{
    private readonly ZaldeTecDatabaseContext _db;

    public GeoServerSettingsRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    public async Task<OperationResult<GeoServerSetting>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            // Runs untracked, so the returned setting and its Server are detached and editing them
            // saves nothing.
            var setting = await _db.GeoServerSettings
                .AsNoTracking()
                .Include(i => i.Server)
                .FirstOrDefaultAsync(f => f.GeoServerId == id, cToken);

            // A missing row becomes NotFound rather than an exception or a null success.
            return setting is null
                ? OperationResult.NotFound()
                : OperationResult.Success(setting);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<GeoServerSetting>> CreateAsync(GeoServerSetting entity, CancellationToken cToken = default)
    {
        try
        {
            _db.GeoServerSettings.Add(entity);
            await _db.SaveChangesAsync(cToken);

            // Returns the same instance the caller passed in, as it stands after SaveChangesAsync.
            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<GeoServerSetting>> UpdateAsync(int id, GeoServerSetting entity, CancellationToken cToken = default)
    {
        try
        {
            // Loaded with tracking on purpose, because the assignments below are only written back
            // when the context tracks this instance.
            var updateEntity = await _db.GeoServerSettings
                .FirstOrDefaultAsync(x => x.GeoServerId == id, cToken);

            if (updateEntity is null)
            {
                return OperationResult.NotFound();
            }

            // Copies the key too, so the stored GeoServerId ends up as entity.GeoServerId and not
            // necessarily as the id argument. The Server navigation is not copied.
            updateEntity.GeoServerId = entity.GeoServerId;
            updateEntity.Login = entity.Login;
            updateEntity.Password = entity.Password;
            updateEntity.Url = entity.Url;
            updateEntity.AuthType = entity.AuthType;
            updateEntity.WebServiceType = entity.WebServiceType;
            updateEntity.UseAuth = entity.UseAuth;

            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(updateEntity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<GeoServerSetting>> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var entity = await _db.GeoServerSettings
                .FirstOrDefaultAsync(gss => gss.GeoServerId == id, cToken);

            if (entity is null)
            {
                return OperationResult.NotFound<GeoServerSetting>();
            }

            // Remove needs the tracked instance loaded above, so a missing id becomes NotFound
            // before anything is deleted.
            _db.Remove(entity);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<List<GeoServerSetting>>> GetAllWhereAsync(IQueryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // Returns every row with its Server. Rows are ordered newest Server.DateCreated first,
            // and ties are broken by Url descending, so "b.example" comes before "a.example".
            var settings = await _db.GeoServerSettings
                .Include(gss => gss.Server)
                .OrderByDescending(gss => gss.Server.DateCreated)
                .ThenByDescending(gss => gss.Url)
                .AsNoTracking()
                .ToListAsync(cToken);

            return OperationResult.Success(settings);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
}
