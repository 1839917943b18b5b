/*
 * Records who changed an application and when (UTC), then saves. The public overloads find the
 * application by external Guid, by internal int key or from an entity instance, and all end in
 * TryUpdateAppAsync, which returns false when no application was found.
 */
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Services.ApplicationServices;

public class ApplicationModifiedInfoService : IApplicationModifiedInfoService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;

    public ApplicationModifiedInfoService(ZaldeTecDatabaseContext db, IUsersService usersService)
    {
        _db = db;
        _usersService = usersService;
    }

    public async Task<bool> TryUpdateApplicationModifiedInfoAsync(Guid appId, string modifiedBy = null, CancellationToken cToken = default)
    {
        var app = await _db.Applications.SingleOrDefaultAsync(a => a.ExternalId == appId, cToken);

        return await TryUpdateAppAsync(app, modifiedBy, cToken);
    }

    public async Task<bool> TryUpdateApplicationModifiedInfoAsync(int appId, string modifiedBy = null, CancellationToken cToken = default)
    {
        var app = await _db.Applications.SingleOrDefaultAsync(a => a.Id == appId, cToken);

        return await TryUpdateAppAsync(app, modifiedBy, cToken);
    }

    public async Task<bool> TryUpdateApplicationModifiedInfoAsync(Application app, string modifiedBy = null, CancellationToken cToken = default)
    {
        if (app == null)
        {
            return false;
        }

        // This context does not track a detached instance, so changes to it would not be saved; it
        // is replaced by the tracked row with the same Id, and a missing row gives false.
        if (_db.Applications.Entry(app).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
        {
            app = await _db.Applications.SingleOrDefaultAsync(a => a.Id == app.Id, cToken);
        }

        return await TryUpdateAppAsync(app, modifiedBy, cToken);
    }

    private async Task<bool> TryUpdateAppAsync(Application app, string modifiedBy = null, CancellationToken cToken = default)
    {
        if (app == null)
        {
            return false;
        }

        // A null, empty or whitespace modifiedBy falls back to the current user's id.
        if (string.IsNullOrWhiteSpace(modifiedBy))
        {
            modifiedBy = await _usersService.GetCurrentUserIdAsync(cToken);
        }

        app.ModifiedBy = modifiedBy;
        app.DateModified = DateTime.UtcNow;

        // This commits every pending change tracked by the context, not only these two fields.
        await _db.SaveChangesAsync(cToken);

        return true;
    }
}
