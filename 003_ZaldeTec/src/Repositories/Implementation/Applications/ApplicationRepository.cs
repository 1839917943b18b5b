/*
 * Reads and creates Application rows through the EF Core context, with most lookups offered in
 * pairs keyed either by the int Id or by the Guid ExternalId. The OrDefault lookups return null
 * when nothing matches, the plain ones throw ApplicationNotFoundException, and the id-conversion
 * helpers are built on top of both. Batch lookups remove duplicate ids, run one query, can throw
 * for a missing id, and return rows in the order the ids were first given. GetByIdAsync and
 * CreateAsync report their outcome through OperationResult, while the other lookups return
 * entities directly.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Exceptions.Concrete;
using System.Linq.Expressions;
using System.Threading;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Repositories.Implementation.Applications;

public sealed class ApplicationRepository :
    IApplicationRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public ApplicationRepository(ZaldeTecDatabaseContext db, ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _db = db;
        _traceLogger = traceLogger;
    }

    public async Task<OperationResult<ApplicationRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        // The trace scope is disposed when the method returns, so it covers both the query and the
        // mapping below.
        using var tScope = _traceLogger.DeriveTraceEventsLogScope("ApplicationRepository.GetByIdAsync");
        try
        {
            // Include loads Directory so the nested DirectoryRepositoryModel can be filled, and
            // AsNoTracking keeps the read row out of the context's change tracking.
            var entity = await _db.Applications.Include(i => i.Directory)
                                               .AsNoTracking()
                                               .FirstOrDefaultAsync(f => f.Id == id, cToken);
            return entity is null ? OperationResult.NotFound() : OperationResult.Success(
            new ApplicationRepositoryModel
            {
                Id = entity.Id,
                DirectoryId = entity.DirectoryId,
                FlatGraphConfigs = entity.FlatGraphConfigs,
                Name = entity.Name,
                Directory = new DirectoryRepositoryModel
                {
                    Id = entity.Directory.Id,
                    DirectoryType = entity.Directory.DirectoryType,
                    Locked = entity.Directory.Locked,
                    OwnerId = entity.Directory.OwnerId
                }
            });
        }
        catch (Exception ex)
        {
            // Any exception, including a cancellation raised through cToken, is returned as an
            // Error result instead of propagating to the caller.
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// SingleOrDefaultAsync throws if more than one row has this ExternalId; the entity is tracked,
    /// so changes made to it can be saved through the same context.
    /// </summary>
    public Task<Application> GetAppOrDefaultAsync(Guid id, CancellationToken cToken = default)
        => _db.Applications.Include(x => x.Directory)
                           .SingleOrDefaultAsync(a => a.ExternalId == id, cToken);
    public Task<Application> GetAppOrDefaultAsync(int id, CancellationToken cToken = default)
        => _db.Applications.Include(x => x.Directory)
                           .SingleOrDefaultAsync(a => a.Id == id, cToken);

    /// <summary>
    /// A null lookup result becomes ApplicationNotFoundException carrying the requested id, so
    /// callers of this method never receive null.
    /// </summary>
    public async Task<Application> GetAppAsync(Guid id, CancellationToken cToken = default)
        => await GetAppOrDefaultAsync(id, cToken) ?? throw new ApplicationNotFoundException(id);
    public async Task<Application> GetAppAsync(int id, CancellationToken cToken = default)
        => await GetAppOrDefaultAsync(id, cToken) ?? throw new ApplicationNotFoundException(id);

    /// <summary>
    /// The null-conditional access yields null when no application matches, instead of throwing.
    /// </summary>
    public async Task<int?> GetAppInternalIdOrNullAsync(Guid externalId, CancellationToken cToken = default) =>
        (await GetAppOrDefaultAsync(externalId, cToken))?.Id;
    public async Task<Guid?> GetAppExternalIdOrNullAsync(int internalId, CancellationToken cToken = default) =>
        (await GetAppOrDefaultAsync(internalId, cToken))?.ExternalId;

    public async Task<int> GetAppInternalIdAsync(Guid externalId, CancellationToken cToken = default) =>
        (await GetAppAsync(externalId, cToken)).Id;
    public async Task<Guid> GetAppExternalIdAsync(int internalId, CancellationToken cToken = default) =>
        (await GetAppAsync(internalId, cToken)).ExternalId;

    public async Task<List<Application>> GetAppsAsync(IEnumerable<Guid> ids, bool throwIfNotFound = true, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Distinct keeps repeated ids from inflating the expected count; for example, [a, b, a]
        // becomes [a, b], so two rows are expected.
        var idList = ids.Distinct().ToList();
        var appList = await _db.Applications.Where(a => idList.Contains(a.ExternalId))
                                             .ToListAsync(cToken);
        // Fewer rows than distinct ids means at least one id was not found, and only the first
        // missing one is reported; for ids [5, 7, 9] with rows 5 and 9, the exception carries 7.
        // When throwIfNotFound is false, missing ids are simply left out.
        if (appList.Count < idList.Count && throwIfNotFound)
        {
            throw new ApplicationNotFoundException(idList.Except(appList.Select(a => a.ExternalId)).ToList()[0]);
        }
        // Rows are sorted by the id's position in idList, so ids [9, 5] return row 9 before row 5,
        // whatever order the database used.
        return appList.OrderBy(a => idList.IndexOf(a.ExternalId)).ToList();
    }
    public async Task<List<Application>> GetAppsAsync(IEnumerable<int> ids, bool throwIfNotFound = true, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var idList = ids.Distinct().ToList();
        var appList = await _db.Applications.Where(a => idList.Contains(a.Id))
                                             .ToListAsync(cToken);
        if (appList.Count < idList.Count && throwIfNotFound)
        {
            throw new ApplicationNotFoundException(idList.Except(appList.Select(a => a.Id)).ToList()[0]);
        }
        return appList.OrderBy(a => idList.IndexOf(a.Id)).ToList();
    }

    public async Task<Dictionary<Guid, int>> GetExternalToInternalAppIdMapAsync(IEnumerable<Guid> ids, bool throwIfAppNotFound = true, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // The map is built from the GetAppsAsync result, so ids that were not found are absent
        // when throwIfAppNotFound is false.
        var list = await GetAppsAsync(ids, throwIfAppNotFound, cToken);
        return list.ToDictionary(a => a.ExternalId, a => a.Id);
    }
    public async Task<Dictionary<int, Guid>> GetInternalToExternalAppIdMapAsync(IEnumerable<int> ids, bool throwIfAppNotFound = true, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var list = await GetAppsAsync(ids, throwIfAppNotFound, cToken);
        return list.ToDictionary(a => a.Id, a => a.ExternalId);
    }

    /// <summary>
    /// Works on any entity set T and returns the first match or null, loading one navigation only
    /// when include is given; no cancellation token is passed.
    /// </summary>
    public Task<T> GetApplicationElementAsync<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>>? include = null) where T : class
    {
        return include is null ? _db.Set<T>().FirstOrDefaultAsync(predicate) : _db.Set<T>().Include(include).FirstOrDefaultAsync(predicate);
    }
    public Task<List<T>> GetApplicationDataAsync<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>>? include = null) where T : class
    {
        return include is null ? _db.Set<T>().Where(predicate).ToListAsync() : _db.Set<T>().Where(predicate).Include(include).ToListAsync();
    }

    public async Task<OperationResult<Application>> CreateAsync(Application entity, CancellationToken cToken = default)
    {
        // The directory is checked before anything is added, so a NotFound result leaves the
        // context without changes.
        var dir = await _db.Directories.SingleOrDefaultAsync(a => a.Id == entity.DirectoryId);
        if (dir is null)
        {
            return OperationResult.NotFound<Application>();
        }
        // The theme is assigned before Add and SaveChangesAsync, so the new row is stored with it.
        await SetDefaultThemeInNewApplicationAsync(entity);
        _db.Applications.Add(entity);
        await _db.SaveChangesAsync();
        return OperationResult.Success(entity);
    }

    private async Task SetDefaultThemeInNewApplicationAsync(Application application)
    {
        // This takes the first theme flagged IsDefault; if there is none, SelectedThemeId keeps
        // whatever value the caller set.
        var theme = await _db.Themes.FirstOrDefaultAsync(x => x.IsDefault);
        if (theme is not null)
        {
            application.ViewSettings.SelectedThemeId = theme.Id;
        }
    }
}
