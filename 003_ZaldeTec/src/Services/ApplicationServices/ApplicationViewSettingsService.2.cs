/*
 * Reads and stores each application's view settings, currently just the selected theme. Reads are
 * untracked, and when nothing is stored they fall back to an unsaved settings object that uses the
 * default or system theme. Writes resolve the application's Guid to its integer Id, take the theme
 * id from the theme service, insert or update the row and then detach it.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.GraphConfigs;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.ApplicationServices
{
    public class ApplicationViewSettingsService : IApplicationViewSettingsService
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IUserThemesService _userThemesService;
        private readonly IApplicationRepository _appRepo;

        public ApplicationViewSettingsService(
            ZaldeTecDatabaseContext db,
            IUserThemesService userThemesService,
            IApplicationRepository appRepo)
        {
            _db = db;
            _userThemesService = userThemesService;
            _appRepo = appRepo;
        }

        /// <summary>
        /// When no row exists, the returned object is built in memory and never persisted, so
        /// callers cannot tell it apart from saved settings.
        /// </summary>
        public async Task<ApplicationViewSettings> GetByApplicationIdAsync(int applicationId, CancellationToken cToken = default)
        {
            var settings = await _db.ApplicationViewSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId, cToken);

            if (settings is not null)
            {
                return settings;
            }
            
            var theme = await _userThemesService.GetDefaultOrSystemThemeAsync(cToken);
            return new ApplicationViewSettings
            {
                ApplicationId = applicationId,
                SelectedThemeId = theme.Id
            };
        }

        public async Task<ApplicationViewSettings> CreateOrUpdateAsync(Guid applicationId, int selectedThemeId, CancellationToken cToken = default)
        {
            var app = await _appRepo.GetAppAsync(applicationId, cToken);

            // The query is tracked so that an existing row can be modified and saved below.
            var settings = await _db.ApplicationViewSettings
                .FirstOrDefaultAsync(x => x.ApplicationId == app.Id, cToken);

            // The stored value is the Id found on the theme service's result for the requested id,
            // rather than the raw argument.
            selectedThemeId = (await _userThemesService.GetAsync(selectedThemeId, cToken)).Result.Id;

            if (settings is null)
            {
                settings = new ApplicationViewSettings
                {
                    ApplicationId = app.Id,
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
            // Detaching after the save means later changes to the returned object are not picked
            // up by this context's next SaveChanges.
            _db.Entry(settings).State = EntityState.Detached;

            return settings;
        }
    }
}
