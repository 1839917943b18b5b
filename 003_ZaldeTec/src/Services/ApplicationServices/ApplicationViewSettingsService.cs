/*
 * Reads and stores the theme chosen for an application's view. When no row exists, a read returns
 * an unsaved settings object holding the default or system theme. A write resolves the application
 * through the repository, checks the theme id through the themes service, inserts or updates one
 * settings row, and detaches it.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;

namespace ZaldeTec.Services.ApplicationServices;

public class ApplicationViewSettingsService : IApplicationViewSettingsService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUserThemesService _userThemesService;
    private readonly IApplicationRepository _appRepo;
    private ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public ApplicationViewSettingsService(ZaldeTecDatabaseContext db,
        IUserThemesService userThemesService,
        IApplicationRepository appRepo,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _db = db;
        _userThemesService = userThemesService;
        _appRepo = appRepo;
        _traceLogger = traceLogger;
    }

    public async Task<ApplicationViewSettings?> GetByApplicationIdAsync(int applicationId,
        CancellationToken cToken = default)
    {
        using (_traceLogger.DeriveTraceEventsLogScope("ApplicationViewSettingsService.GetByApplicationIdAsync"))
        {
            // With AsNoTracking, changes to the returned row are not saved unless it is attached
            // again.
            var settings = await _db.ApplicationViewSettings.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId, cToken);
            if (settings is not null) return settings;

            var defaultTheme = await _userThemesService.GetDefaultOrSystemThemeAsync(cToken);
            // The fallback is never added to the context, so a read persists nothing and the
            // object has no stored key.
            return new ApplicationViewSettings
            {
                ApplicationId = applicationId, SelectedThemeId = defaultTheme.Id
            };
        }
    }

    public async Task<ApplicationViewSettings> CreateOrUpdateAsync(Guid applicationId, int selectedThemeId,
        CancellationToken cToken = default)
    {
        var application = await _appRepo.GetAppAsync(applicationId, cToken);

        // Looked up by the internal int Id from the repository, while the caller passes the public
        // Guid.
        var settings =
            await _db.ApplicationViewSettings.FirstOrDefaultAsync(x => x.ApplicationId == application.Id, cToken);

        // Ensure ThemeId validity
        selectedThemeId = (await _userThemesService.GetAsync(selectedThemeId, cToken)).Result.Id;

        if (settings is null)
        {
            settings = new ApplicationViewSettings
            {
                ApplicationId = application.Id,
                SelectedThemeId = selectedThemeId
            };
            _db.Add(settings);
        }
        else
        {
            settings.SelectedThemeId = selectedThemeId;
            _db.Update(settings);
        }

        await _db.SaveChangesAsync(cToken);

        // Detaching stops the context from tracking the returned instance, so a later Add or
        // Update with the same key on this context does not clash with it.
        _db.Entry(settings).State = EntityState.Detached;

        return settings;
    }
}
