/*
 * Converts application-related entities and view models, swapping each application's internal
 * integer id for its external Guid and back through the application repository. Import conversions
 * map first and then resolve the internal id. Export conversions first load the entity's
 * Application navigation from the shared database context and then map. The two list builders do
 * one batched id lookup and order the applications by a caller-supplied id sequence.
 */
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ApplicationFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.ApplicationFilter;

namespace ZaldeTec.Infrastructure.Converters
{
    public class ApplicationConverter :  IApplicationConverter
    {
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly IApplicationRepository _appRepo;
        
        public ApplicationConverter(ZaldeTecDatabaseContext dbContext, IApplicationRepository appRepo)
        {
            _dbContext = dbContext;
            _appRepo = appRepo;
        }

        public async Task<ApplicationViewSettings> ConvertToApplicationViewSettingsAsync(ApplicationViewSettingsExportView source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            
            ApplicationViewSettings result = source.MapToApplicationViewSettings();
            // A null lookup result falls back to 0, so an unknown external id yields an entity
            // with ApplicationId 0 instead of an exception.
            result.ApplicationId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId, cToken) ?? default;
            
            return result;
        }

        public async Task<ApplicationViewSettingsExportView> ConvertToApplicationViewSettingsExportViewAsync(ApplicationViewSettings source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);

            // Loads the Application reference through the shared context before mapping, so the
            // mapper works with that navigation loaded.
            await _dbContext.Entry(source).Reference(s => s.Application).LoadAsync(cToken);

            return source.MapToApplicationViewSettingsExportView();
        }
        
        public async Task<ApplicationDataSetExportView> ConvertToApplicationDataSetExportViewAsync(ApplicationDataSet source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);

            await _dbContext.Entry(source).Reference(ads => ads.Application).LoadAsync(cToken);

            return source.MapToApplicationDataSetExportView();
        }
        
        public async Task<ApplicationFilterExportView> ConvertToApplicationFilterExportViewAsync(ApplicationFilter source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            
            await _dbContext.Entry(source).Reference(af => af.Application).LoadAsync(cToken);
            
            return source.MapToApplicationFilterExportView();
        }
        
        /// <summary>
        /// Builds one view model per dictionary key, using the key's string value as the Self
        /// access modifier, ordered by the key's position in orderedAppIds.
        /// </summary>
        public async Task<List<ApplicationWIthModifiersViewModel>> ConvertToApplicationWIthModifiersViewModelListAsync(
            IDictionary<ApplicationDto, string> source,
            IEnumerable<int>? orderedAppIds = null,
            CancellationToken cToken = default
        )
        {
            ArgumentNullException.ThrowIfNull(source);
            
            List<ApplicationWIthModifiersViewModel> result = [];
            
            orderedAppIds ??= [];
            
            // Maps each id to its position in the order list. Duplicate ids in orderedAppIds make
            // ToDictionary throw.
            Dictionary<int, int> positionDict = orderedAppIds
                .Select((id, index) => new {Id = id, Index = index})
                .ToDictionary(
                    x => x.Id,
                    x => x.Index);
            
            // One batched lookup for all keys, so the loop below makes no repository call per
            // application.
            Dictionary<int, Guid> applicationsIdMap = await _appRepo.GetInternalToExternalAppIdMapAsync(source.Keys.Select(dto => dto.Id), cToken: cToken);
            
            // Listed ids sort by position and unlisted ids sort last with Int32.MaxValue. OrderBy
            // is stable, so unlisted keys keep the dictionary's enumeration order. For example,
            // with orderedAppIds [7, 3] and keys 3, 5, 7, the result is 7, 3, 5.
            foreach (var app in source.Keys.OrderBy(k => positionDict.GetValueOrDefault(k.Id, Int32.MaxValue)))
            {
                ApplicationWIthModifiersViewModel a = app.MapToApplicationWIthModifiersViewModel();
                a.AccessModifiers = new ResourceModifierViewModel { Self = source[app] };
                // An id missing from the map gets Guid.Empty.
                a.Id = applicationsIdMap.GetValueOrDefault(app.Id);
                result.Add(a);
            }

            return result;
        }
        
        /// <summary>
        /// Follows the same steps as the list builder above but produces the WithOldId view model.
        /// </summary>
        public async Task<List<ApplicationWithModifiersWithOldIdViewModel>> ConvertToApplicationWithModifiersWithOldIdViewModelListAsync(
            IDictionary<ApplicationDto, string> source,
            IEnumerable<int>? orderedAppIds = null,
            CancellationToken cToken = default
        )
        {
            ArgumentNullException.ThrowIfNull(source);
            
            List<ApplicationWithModifiersWithOldIdViewModel> result = [];
            
            orderedAppIds ??= [];
            
            Dictionary<int, int> positionDict = orderedAppIds
                .Select((id, index) => new {Id = id, Index = index})
                .ToDictionary(
                    x => x.Id,
                    x => x.Index);
            
            Dictionary<int, Guid> applicationsIdMap = await _appRepo.GetInternalToExternalAppIdMapAsync(source.Keys.Select(dto => dto.Id), cToken: cToken);
            
            foreach (var app in source.Keys.OrderBy(k => positionDict.GetValueOrDefault(k.Id, Int32.MaxValue)))
            {
                ApplicationWithModifiersWithOldIdViewModel a = app.MapToApplicationWithModifiersWithOldIdViewModel();
                a.AccessModifiers = new ResourceModifierViewModel { Self = source[app] };
                a.Id = applicationsIdMap.GetValueOrDefault(app.Id);
                result.Add(a);
            }

            return result;
        }
    }
}
