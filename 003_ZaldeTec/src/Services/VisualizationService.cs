/*
 * Manages custom visualizations: paged search, lookup, create, update and delete, plus linking
 * them to applications and unlinking them. Each method converts between the domain Visualization
 * and the repository model through the mapper extensions, and stamps the current user id from
 * IUsersService where needed. Every method except GetPagedAsync catches exceptions, logs them and
 * returns an error OperationResult instead of throwing. Create and update move the stored icon
 * into image storage after the repository write. Application links use the application's integer
 * Id, which is resolved from its Guid before the link repository is touched.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services
{
    public sealed class VisualizationService
    {
        private readonly IUsersService _usersService;
        private readonly IFilesService _filesService;
        private readonly ILogger<VisualizationService> _logger;
        private readonly IVisualizationRepository _visualizationRepository;
        private readonly IApplicationVisualizationRepository _applicationVisualizationRepository;
        private readonly IApplicationRepository _appRepo;

        public VisualizationService(IUsersService usersService, 
            IFilesService filesService,
            ILogger<VisualizationService> logger,
            IVisualizationRepository visualizationRepository,
            IApplicationVisualizationRepository applicationVisualizationRepository,
            IApplicationRepository appRepo)
        {
            _usersService = usersService;
            _filesService = filesService;
            _logger = logger;
            _visualizationRepository = visualizationRepository;
            _applicationVisualizationRepository = applicationVisualizationRepository;
            _appRepo = appRepo;
        }

        /// <summary>
        /// The search text is used twice: it goes into the filter as SearchText, and it is also
        /// resolved to the ids of users whose names match, which go in as OwnerIds.
        /// </summary>
        public async Task<PagedList<Visualization>> GetPagedAsync(string searchText, Guid applicationId, int page, int countOnPage, CancellationToken cToken = default)
        {
            // This stays null when searchText is null or empty, so the filter then carries no
            // owner ids and the user service is not called.
            IEnumerable<string> currentUserIds = null;
            if (!String.IsNullOrEmpty(searchText)) 
            {
               // Select is deferred, so the ids are only enumerated when the repository reads
               // OwnerIds.
               currentUserIds = (await _usersService.GetUsersLikeNameAsync(searchText, cToken)).Select(x => x.Id);
            }

            VisualizationPagedFilter filter = new VisualizationPagedFilter()
            {
                PageNumber = page,
                PageSize = countOnPage,
                SearchText = searchText,
                ApplicationId = applicationId,
                OwnerIds = currentUserIds
            };

            // There is no try/catch here, so repository or user-service exceptions reach the
            // caller instead of becoming an error result.
            return await _visualizationRepository.GetPagedAsync(filter, cToken);
        }
      
        public async Task<IOperationResult<Visualization>> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                var result = await _visualizationRepository.GetByIdAsync(id, cToken);

                // A null repository result becomes NotFound; anything else is mapped back to the
                // domain entity.
                return result is null ? OperationResult.NotFound<Visualization>() : OperationResult.Success(result.MapToVisualizationEntity());
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "An error occurred while getting custom visualization");

                return OperationResult.Error<Visualization>(exc);
            }
        }

        public async Task<IOperationResult<Visualization>> CreateAsync(Visualization entity, CancellationToken cToken = default)
        {
            try
            {
                // Any OwnerId the caller supplied is overwritten with the current user, and the
                // passed-in entity itself is changed.
                entity.OwnerId = await _usersService.GetCurrentUserIdAsync(cToken);

                VisualizationRepositoryModel visualizationRepositoryModel = entity.MapToVisualizationRepositoryModel();

                var result = await _visualizationRepository.CreateAsync(visualizationRepositoryModel, cToken);

                Visualization output = result.MapToVisualizationEntity();

                // The icon path comes from the stored result, not the input, and is moved only
                // after the record exists. If the move throws, the catch below reports an error
                // even though the row was already created.
                if (!String.IsNullOrEmpty(result.Icon)) 
                {
                    _filesService.MoveFileToImageStorage(result.Icon);
                }

                return OperationResult.Success(output);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "An error occurred while creating custom visualization");

                return OperationResult.Error<Visualization>(exc);
            }
        }

        public async Task<IOperationResult<Visualization>> UpdateAsync(int id, Visualization entity, CancellationToken cToken = default)
        {
            try
            {
                // Only ModifiedBy is stamped on update; OwnerId is sent as the caller supplied it.
                entity.ModifiedBy = await _usersService.GetCurrentUserIdAsync(cToken);

                VisualizationRepositoryModel visualizationRepositoryModel = entity.MapToVisualizationRepositoryModel();

                var result = await _visualizationRepository.UpdateAsync(id, visualizationRepositoryModel, cToken);

                // A null result from the repository means no visualization has this id.
                if (result is null) 
                {
                    return OperationResult.NotFound<Visualization>();
                }

                Visualization output = result.MapToVisualizationEntity();

                // The same icon handling as CreateAsync runs here, and only when the update found
                // a record.
                if (!String.IsNullOrEmpty(result.Icon)) 
                {
                    _filesService.MoveFileToImageStorage(result.Icon);
                }
                
                return OperationResult.Success(output);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "An error occurred while updating custom visualization");

                return OperationResult.Error<Visualization>(exc);
            }
        }

        public async Task<IOperationResult<Visualization>> DeleteAsync(int id, CancellationToken cancellationToken = default)
        {
            try
            {
                // The record is read first so a missing id returns NotFound, and so the deleted
                // item can be returned to the caller.
                var findResult = await _visualizationRepository.GetByIdAsync(id, cancellationToken);

                if (findResult is null)
                {
                    return OperationResult.NotFound<Visualization>();
                }

                // The record is mapped before deletion, so the returned value is a snapshot of
                // what was removed.
                Visualization visualization = findResult.MapToVisualizationEntity();

                await _visualizationRepository.DeleteByIdAsync(id, cancellationToken);

                return OperationResult.Success(visualization);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "An error occurred while deleting custom visualization");

                return OperationResult.Error<Visualization>(exc);
            }
        }

        public async Task<IOperationResult> AddApplicationAsync(int id, Guid applicationId, CancellationToken cancellationToken = default)
        {
            try
            {
                // If this lookup returns null, reading linkedApp.Id below throws, and the caller
                // gets an error result rather than NotFound.
                var linkedApp = await _appRepo.GetAppAsync(applicationId, cancellationToken);

                // The visualization id is stored as given without checking that it exists. The
                // link also records which user created it.
                ApplicationVisualizationRepositoryModel applicationVisualization = new()
                {
                    UserId = await _usersService.GetCurrentUserIdAsync(cancellationToken),
                    ApplicationsId = linkedApp.Id,
                    VisualizationsId = id
                };

                await _applicationVisualizationRepository.CreateAsync(applicationVisualization, cancellationToken);

                return OperationResult.Success();
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "An error occurred while linking custom visualization to application");

                return OperationResult.Error(exc);
            }
        }

        public async Task<IOperationResult> RemoveApplicationAsync(int id, Guid applicationId, CancellationToken cToken = default)
        {
            try
            {
                var linkedApp = await _appRepo.GetAppAsync(applicationId, cToken);

                string currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

                // All three conditions must match, so only links created by the current user for
                // this visualization and application are found. Links made by other users are left
                // in place.
                ApplicationVisualizationRepositoryFilter filter = new ApplicationVisualizationRepositoryFilter() 
                {
                    UserId = new PropertyFilter<string> {Equal = currentUserId},
                    VisualizationsId = new PropertyFilter<int> {Equal = id},
                    ApplicationsId = new PropertyFilter<int> {Equal = linkedApp.Id}
                };

                var findResult = await _applicationVisualizationRepository.GetAllWhereAsync(filter, cToken);

                // This pattern matches both a null result and an empty list, and both become
                // NotFound.
                if (findResult is not { Count: > 0 })
                {
                    return OperationResult.NotFound();
                }

                // Every matching link is deleted one by one, so duplicate links are all removed.
                // If one delete throws, the earlier ones have already been applied.
                foreach (ApplicationVisualizationRepositoryModel link in findResult)
                {
                    await _applicationVisualizationRepository.DeleteByIdAsync(link.Id, cToken);
                }

                return OperationResult.Success();
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "An error occurred while unlinking custom visualization from application");

                return OperationResult.Error(exc);
            }
        }
    }
}
