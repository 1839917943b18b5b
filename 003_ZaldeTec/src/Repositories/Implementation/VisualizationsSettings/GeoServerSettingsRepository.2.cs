/*
 * Reads and writes GeoServer settings rows keyed by GeoServerId through the injected database
 * context. Each method wraps its work in try/catch and returns a caught exception as an error
 * result instead of throwing it. Reads use no-tracking queries and load the related Server. Update
 * and delete first load a tracked row and return not-found before any write when it is absent.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.GeoAnalytics;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;

namespace ZaldeTec.Repositories.Implementation.VisualizationsSettings;

public sealed class GeoServerSettingsRepository(ZaldeTecDatabaseContext db)
    : IGeoServerSettingsRepository
{
    public async Task<OperationResult<GeoServerSetting?>> GetByIdAsync(
        int id,
        CancellationToken cToken = default
    )
    {
        try
        {
            // AsNoTracking leaves the returned entity detached, so later edits to it are not
            // picked up by a SaveChangesAsync on this context.
            var entity = await db
                .GeoServerSettings.AsNoTracking()
                .Include(i => i.Server)
                .FirstOrDefaultAsync(f => f.GeoServerId == id, cToken);

            return entity is null ? OperationResult.NotFound() : OperationResult.Success(entity);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<GeoServerSetting>> CreateAsync(
        GeoServerSetting entity,
        CancellationToken cToken = default
    )
    {
        try
        {
            db.GeoServerSettings.Add(entity);

            // The same instance that was added is returned, so any values the context fills in
            // while saving are visible to the caller.
            await db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<GeoServerSetting>> UpdateAsync(
        int id,
        GeoServerSetting entity,
        CancellationToken cToken = default
    )
    {
        try
        {
            // This query is tracked, so the property assignments below are detected as changes and
            // written by SaveChangesAsync.
            var updateEntity = await db.GeoServerSettings.FirstOrDefaultAsync(
                x => x.GeoServerId == id,
                cToken
            );

            if (updateEntity is null)
                return OperationResult.NotFound();

            // Only these seven scalar fields are copied; the Server navigation and any other
            // properties of the incoming entity are left unchanged. GeoServerId takes the incoming
            // entity's value, not the id argument.
            updateEntity.GeoServerId = entity.GeoServerId;
            updateEntity.Login = entity.Login;
            updateEntity.Password = entity.Password;
            updateEntity.Url = entity.Url;
            updateEntity.AuthType = entity.AuthType;
            updateEntity.WebServiceType = entity.WebServiceType;
            updateEntity.UseAuth = entity.UseAuth;

            await db.SaveChangesAsync(cToken);

            return OperationResult.Success(updateEntity);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    public async Task<OperationResult<GeoServerSetting?>> DeleteByIdAsync(
        int id,
        CancellationToken cToken = default
    )
    {
        try
        {
            var entity = await db.GeoServerSettings.FirstOrDefaultAsync(
                gss => gss.GeoServerId == id,
                cToken
            );
            // The not-found result carries an explicit null, typed to match the nullable result.
            if (entity is null)
                return OperationResult.NotFound<GeoServerSetting?>(null);

            db.Remove(entity);
            await db.SaveChangesAsync(cToken);

            return OperationResult.Success(entity);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<List<GeoServerSetting>>> GetAllWhereAsync(
        ZaldeTec.Core.Query.Interfaces.IQueryFilter filter,
        CancellationToken cToken = default
    )
    {
        try
        {
            // Every row is loaded, with newest Server first and ties broken by Url in descending
            // order.
            var entities = await db
                .GeoServerSettings.AsNoTracking()
                .Include(gss => gss.Server)
                .OrderByDescending(gss => gss.Server.DateCreated)
                .ThenByDescending(gss => gss.Url)
                .ToListAsync(cToken);

            return OperationResult.Success(entities);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
}
