/*
 * Converts application settings, data sets, filters and application DTOs to and from export and
 * view models. BasicApplicationMapper copies the fields. This class adds the steps that need data
 * access: explicitly loading the Application navigation through the database context, and
 * translating application ids through the repository. The methods share no state beyond the two
 * injected services.
 */
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Models.GraphConfigs;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Infrastructure.Mappers
{
    public class ApplicationMapper : IApplicationMapper
    {
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly IApplicationRepository _appRepo;

        public ApplicationMapper(ZaldeTecDatabaseContext dbContext, IApplicationRepository appRepo)
        {
            _dbContext = dbContext;
            _appRepo = appRepo;
        }

        public async Task<ApplicationViewSettings> MapToApplicationViewSettingsAsync(
            ApplicationViewSettingsExportView source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            var result = BasicApplicationMapper.MapToApplicationViewSettings(source);
            // The export carries an id that the repository turns into the internal one. If it
            // finds no match, ApplicationId becomes 0.
            result.ApplicationId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId, cToken) ?? 0;

            return result;
        }

        public async Task<ApplicationViewSettingsExportView> MapToApplicationViewSettingsExportViewAsync(
            ApplicationViewSettings source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));
            // The Application reference is loaded before mapping, so the basic mapper gets the
            // entity with its navigation filled in.
            await _dbContext.Entry(source).Reference(s => s.Application).LoadAsync(cToken);

            return BasicApplicationMapper.MapToApplicationViewSettingsExportView(source);
        }

        public async Task<ApplicationDataSetExportView> MapToApplicationDataSetExportViewAsync(
            ApplicationDataSet source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));
            await _dbContext.Entry(source).Reference(ads => ads.Application).LoadAsync(cToken);

            return BasicApplicationMapper.MapToApplicationDataSetExportView(source);
        }

        public async Task<ApplicationFilterExportView> MapToApplicationFilterExportViewAsync(
            ApplicationFilter source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));
            await _dbContext.Entry(source).Reference(af => af.Application).LoadAsync(cToken);

            return BasicApplicationMapper.MapToApplicationFilterExportView(source);
        }

        /// <summary>
        /// Each view model takes its access modifier from the dictionary value for its DTO. Its Id
        /// is then replaced with the application's external id.
        /// </summary>
        public async Task<List<ApplicationWIthModifiersViewModel>> MapToApplicationWIthModifiersViewModelListAsync(
            Dictionary<ApplicationDto, string> source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            List<ApplicationWIthModifiersViewModel> result = new List<ApplicationWIthModifiersViewModel>();
            foreach (var app in source.Keys)
            {
                var mapped = BasicApplicationMapper.MapToApplicationWIthModifiersViewModel(app);
                mapped.AccessModifiers = new ResourceModifierViewModel { Self = source[app] };
                result.Add(mapped);
            }

            // These ids come from a second pass over the same Keys, in the same order, so index i
            // here matches result[i].
            var appInternalIds = source.Keys.Select(dto=>dto.Id).ToList();
            var appInternalToExternalAppIdMap = await _appRepo.GetInternalToExternalAppIdMapAsync(
                appInternalIds, false, cToken);

            for (int i = 0; i < appInternalIds.Count; i++)
            {
                // An internal id missing from the map gets the default of the map's value type.
                result[i].Id = appInternalToExternalAppIdMap.GetValueOrDefault(appInternalIds[i]);
            }

            return result;
        }
    }
}
