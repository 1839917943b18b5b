/*
 * Looks up applications by their internal int Id or their external Guid and converts one kind of
 * id to the other. GetByIdAsync reads untracked, builds the repository model by hand and wraps the
 * outcome in an OperationResult, turning a missing row into NotFound and exceptions into Error.
 * The other methods return tracked entities and let exceptions propagate: the OrDefault lookups
 * return null, the GetAppAsync overloads build on them and throw ApplicationNotFoundException, and
 * the single id converters sit on one or the other. The batch GetAppsAsync overloads feed the two
 * dictionary builders.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Applications;

public sealed class ApplicationRepository :
    IApplicationRepository
{
    #region Fields

    private readonly ZaldeTecDatabaseContext _db;

    #endregion Fields

    #region Constructors

    public ApplicationRepository(
        ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    #endregion Constructors

    #region IApplicationRepository Members

    public async Task<OperationResult<ApplicationRepositoryModel>?> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var app = await _db.Applications
                .Include(i => i.Directory)
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == id, cToken);
            if (app is null) return OperationResult.NotFound();

            // The nested Directory model is filled from the navigation loaded by the Include
            // above.
            return OperationResult.Success(new ApplicationRepositoryModel
            {
                Id = app.Id,
                DirectoryId = app.DirectoryId,
                FlatGraphConfigs = app.FlatGraphConfigs,
                Name = app.Name,
                Directory = new DirectoryRepositoryModel
                {
                    Id = app.Directory.Id,
                    DirectoryType = app.Directory.DirectoryType,
                    Locked = app.Directory.Locked,
                    OwnerId = app.Directory.OwnerId
                }
            });
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    #endregion IApplicationRepository Members

    #region Other public methods

    /// <summary>
    /// SingleOrDefaultAsync throws if more than one row has this ExternalId; the entity comes back
    /// tracked with Directory loaded.
    /// </summary>
    public Task<Models.Application?> GetAppOrDefaultAsync(Guid id, CancellationToken cToken = default)
    {
        return _db.Applications
            .Include(x => x.Directory)
            .SingleOrDefaultAsync(a => a.ExternalId == id, cToken);
    }

    public Task<Models.Application?> GetAppOrDefaultAsync(int id, CancellationToken cToken = default)
    {
        return _db.Applications
            .Include(x => x.Directory)
            .SingleOrDefaultAsync(a => a.Id == id, cToken);
    }

    /// <summary>
    /// Same lookup as GetAppOrDefaultAsync, but absence becomes ApplicationNotFoundException
    /// instead of null.
    /// </summary>
    public async Task<Models.Application> GetAppAsync(Guid id, CancellationToken cToken = default)
    {
        var app = await GetAppOrDefaultAsync(id, cToken);
        if (app is null) throw new ApplicationNotFoundException(id);

        return app;
    }

    public async Task<Models.Application> GetAppAsync(int id, CancellationToken cToken = default)
    {
        var app = await GetAppOrDefaultAsync(id, cToken);
        if (app is null) throw new ApplicationNotFoundException(id);

        return app;
    }

    /// <summary>
    /// Returns null for an unknown Guid instead of throwing, unlike GetAppInternalIdAsync below.
    /// </summary>
    public async Task<int?> GetAppInternalIdOrNullAsync(Guid externalId, CancellationToken cToken = default)
    {
        var app = await GetAppOrDefaultAsync(externalId, cToken);
        return app?.Id;
    }

    public async Task<Guid?> GetAppExternalIdOrNullAsync(int internalId, CancellationToken cToken = default)
    {
        var app = await GetAppOrDefaultAsync(internalId, cToken);
        return app?.ExternalId;
    }

    public async Task<int> GetAppInternalIdAsync(Guid externalId, CancellationToken cToken = default)
    {
        var app = await GetAppAsync(externalId, cToken);
        return app.Id;
    }

    public async Task<Guid> GetAppExternalIdAsync(int internalId, CancellationToken cToken = default)
    {
        var app = await GetAppAsync(internalId, cToken);
        return app.ExternalId;
    }

    /// <summary>
    /// Fetches all matching applications in one query; unlike the single lookups, Directory is not
    /// loaded here.
    /// </summary>
    public async Task<List<Models.Application>> GetAppsAsync(IEnumerable<Guid> ids, bool throwIfNotFound = true,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Duplicates are removed before the count check, so input [A, A, B] becomes [A, B] and two
        // found rows do not look like a missing id.
        var idList = ids.Distinct().ToList();
        var apps = await _db.Applications.Where(a => idList.Contains(a.ExternalId)).ToListAsync(cToken);

        // Only the first missing id is reported in the exception; with throwIfNotFound false,
        // missing ids are simply absent from the result.
        if (apps.Count < idList.Count && throwIfNotFound)
        {
            var missingIds = idList.Except(apps.Select(a => a.ExternalId)).ToList();
            throw new ApplicationNotFoundException(missingIds[0]);
        }

        // Restores the caller's order of first occurrence, since the query result order is not
        // fixed; for input [B, A] the list comes back B then A.
        return apps.OrderBy(a => idList.IndexOf(a.ExternalId)).ToList();
    }

    public async Task<List<Models.Application>> GetAppsAsync(IEnumerable<int> ids, bool throwIfNotFound = true,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);

        var idList = ids.Distinct().ToList();
        var apps = await _db.Applications.Where(a => idList.Contains(a.Id)).ToListAsync(cToken);

        if (apps.Count < idList.Count && throwIfNotFound)
        {
            var missingIds = idList.Except(apps.Select(a => a.Id)).ToList();
            throw new ApplicationNotFoundException(missingIds[0]);
        }

        return apps.OrderBy(a => idList.IndexOf(a.Id)).ToList();
    }

    /// <summary>
    /// Keys are the distinct external ids that were found; with throwIfAppNotFound false, unknown
    /// ids are just missing from the dictionary.
    /// </summary>
    public async Task<Dictionary<Guid, int>> GetExternalToInternalAppIdMapAsync(IEnumerable<Guid> ids,
        bool throwIfAppNotFound = true, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);

        var apps = await GetAppsAsync(ids, throwIfAppNotFound, cToken);
        return apps.ToDictionary(a => a.ExternalId, a => a.Id);
    }

    public async Task<Dictionary<int, Guid>> GetInternalToExternalAppIdMapAsync(IEnumerable<int> ids,
        bool throwIfAppNotFound = true, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);

        var apps = await GetAppsAsync(ids, throwIfAppNotFound, cToken);
        return apps.ToDictionary(a => a.Id, a => a.ExternalId);
    }

    #endregion Other public methods
}
