/*
 * Stamps an application with who last modified it and when, then saves the context. The three
 * public overloads find the application by external Guid, by internal int Id, or from an entity,
 * and all of them end in TryUpdateAppAsync. That method returns false when no application was
 * found and true after saving.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace ZaldeTec.Services.ApplicationServices
{
    public class ApplicationModifiedInfoService : IApplicationModifiedInfoService
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IUsersService _usersService;

        public ApplicationModifiedInfoService(ZaldeTecDatabaseContext db, IUsersService usersService)
        {
            _db = db;
            _usersService = usersService;
        }
        public async Task<bool> TryUpdateApplicationModifiedInfoAsync(Guid appId, string? modifiedBy = null, CancellationToken cToken = default)
        {
            // SingleOrDefaultAsync throws if more than one application shares this ExternalId. If
            // none matches, the null result makes TryUpdateAppAsync return false.
            var app = await _db.Applications.SingleOrDefaultAsync(a => a.ExternalId == appId, cToken);

            return await TryUpdateAppAsync(app, modifiedBy, cToken);
        }
        public async Task<bool> TryUpdateApplicationModifiedInfoAsync(int appId, string? modifiedBy = null, CancellationToken cToken = default)
        {
            var app = await _db.Applications.SingleOrDefaultAsync(a => a.Id == appId, cToken);

            return await TryUpdateAppAsync(app, modifiedBy, cToken);
        }
        public async Task<bool> TryUpdateApplicationModifiedInfoAsync(Application? app, string? modifiedBy = null, CancellationToken cToken = default)
        {
            if (app is null)
                return false;
            // A detached entity is reloaded by Id so the changes below are tracked and saved. If
            // the reload finds nothing, the method returns false.
            if (_db.Applications.Entry(app).State == EntityState.Detached)
            {
                app = await _db.Applications.SingleOrDefaultAsync(a => a.Id == app.Id, cToken);
            }

            return await TryUpdateAppAsync(app, modifiedBy, cToken);
        }

        private async Task<bool> TryUpdateAppAsync(Application? app, string? modifiedBy = null, CancellationToken cToken = default)
        {
            if (app is null)
                return false;

            // A null, empty or whitespace modifiedBy falls back to the id of the current user.
            if (string.IsNullOrWhiteSpace(modifiedBy))
            {
                modifiedBy = await _usersService.GetCurrentUserIdAsync(cToken);
            }

            app.ModifiedBy = modifiedBy;
            // The timestamp is taken in UTC.
            app.DateModified = DateTime.UtcNow;
            // This saves every pending change tracked by the shared context, not only these two
            // fields.
            await _db.SaveChangesAsync(cToken);

            return true;
        }
    }
}
