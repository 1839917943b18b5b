/*
 * Manages visualization records and the rows that link them to applications. Create, update and
 * delete read or write through the visualization repository and report each change to the resource
 * mediator. Create and update also move a non-empty icon file into image storage after saving.
 * Linking and unlinking first turn the application Guid into its numeric id, then create or look
 * up a row keyed by current user, application id and visualization id. Every public mutating
 * method catches exceptions, logs them and returns them as an error result instead of rethrowing.
 */
#region

using AutoMapper;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Models;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Repositories.Implementation.VisualizationsSettings;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;

#endregion

namespace ZaldeTec.Services;

public sealed class VisualizationService(
    IUsersService usersService,
    IMapper mapper,
    IFilesService filesService,
    ILogger<VisualizationService> logger,
    IResourceMediator resourceMediator,
    IVisualizationRepository visualizationRepository,
    IApplicationVisualizationRepository applicationVisualizationRepository,
    IApplicationRepository appRepo)
{
    private readonly IUsersService _usersService = usersService;

    private readonly IMapper _mapper = mapper;
    private readonly IFilesService _filesService = filesService;
    private readonly ILogger<VisualizationService> _logger = logger;
    private readonly IResourceMediator _resourceMediator = resourceMediator;
    private readonly IVisualizationRepository _visualizationRepository = visualizationRepository;
    private readonly IApplicationVisualizationRepository _applicationVisualizationRepository = applicationVisualizationRepository;
    private readonly IApplicationRepository _appRepo = appRepo;

    /// <summary>
    /// Returns the repository's queryable result unchanged, so filtering and paging are left to the
    /// caller.
    /// </summary>
    public IOperationResult<IQueryable<Visualization>> GetAll()
    {
        return _visualizationRepository.GetAllQueryable();
    }

    public async Task<IOperationResult<Visualization>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        var result = await _visualizationRepository.GetByIdAsync(id, cToken);

        return result;
    }

    public async Task<IOperationResult<Visualization>> CreateAsync(Visualization entity, CancellationToken cToken = default)
    {
        try
        {
            // The owner is always overwritten with the current user, so any OwnerId sent by the
            // caller is discarded.
            entity.OwnerId = await _usersService.GetCurrentUserIdAsync();

            var result = await _visualizationRepository.CreateAsync(entity, cToken);
            // The notification runs after the repository create, so it is sent with the entity as
            // passed to the create call.
            await _resourceMediator.Notify(entity, ChangeType.Added, default);

            if (!string.IsNullOrEmpty(result.Result.Icon))
            {
                // The icon path is read from the saved result rather than the input entity.
                _filesService.MoveFileToImageStorage(result.Result.Icon);
            }

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while creating custom visualization");

            return OperationResult.Error<Visualization>(e);
        }
    }

    public async Task<IOperationResult<Visualization>> UpdateAsync(int id, Visualization entity, CancellationToken cToken = default)
    {
        try
        {
            var visualization = new Visualization();
            // OwnerId is set on the incoming entity before mapping, so the mapper carries the
            // current user onto the loaded record.
            entity.OwnerId = await _usersService.GetCurrentUserIdAsync();

            var entityResult = await _visualizationRepository.GetByIdAsync(id, cToken);

            switch (entityResult.Status)
            {
                case StatusOperation.Success:
                    visualization = entityResult.Result;
                    // Copies the incoming values onto the tracked record fetched by id, instead of
                    // saving the caller's object directly.
                    _mapper.Map(entity, visualization);
                    visualization.ModifiedBy = await _usersService.GetCurrentUserIdAsync();
                    break;

                case StatusOperation.NotFound:
                    // A missing id ends here with the caller's entity in a NotFound result, before
                    // any notification or update.
                    return OperationResult.NotFound(entity);

                case StatusOperation.Error:
                    return OperationResult.Error<Visualization>(entityResult.Exception);

                default:

                    break;
            }

            // Unlike create, the Modified notification is sent before the repository update runs.
            await _resourceMediator.Notify(visualization, ChangeType.Modified, default);

            var result = await _visualizationRepository.UpdateAsync(id, visualization, cToken);

            if (!string.IsNullOrEmpty(result.Result.Icon))
            {
                _filesService.MoveFileToImageStorage(result.Result.Icon);
            }

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while updating custom visualization");

            return OperationResult.Error<Visualization>(e);
        }
    }

    public async Task<IOperationResult<Visualization>> DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            // A NotFound or Error result from the lookup is returned unchanged, with no
            // notification and no delete.
            var result = await _visualizationRepository.GetByIdAsync(id, cancellationToken);

            if (result.Status == StatusOperation.Success)
            {
                // The Deleted notification goes out before the entity is removed, while it can
                // still be read.
                await _resourceMediator.Notify(result.Result, ChangeType.Deleted, default);

                result = await _visualizationRepository.DeleteByEntityAsync(result.Result, cancellationToken);
            }

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while deleting custom visualization");

            return OperationResult.Error<Visualization>(e);
        }
    }

    public async Task<IOperationResult<ApplicationVisualization>> AddApplicationAsync(int id, Guid applicationId, CancellationToken cancellationToken = default)
    {
        try
        {
            // If the lookup yields null, reading app.Id throws, and the catch turns that into an
            // error result.
            var app = await _appRepo.GetAppAsync(applicationId, cancellationToken);
            var app_visual = new ApplicationVisualization()
            {
                UserId = await _usersService.GetCurrentUserIdAsync(),
                ApplicationsId = app.Id,
                VisualizationsId = id,
                DateCreated = DateTime.UtcNow
            };

            var result = await _applicationVisualizationRepository.CreateAsync(app_visual, cancellationToken);

            // On success the locally built link object is returned in a fresh success result.
            // Every other status returns the repository result as it is.
            return result.Status switch
            {
                StatusOperation.Success => OperationResult.Success(app_visual),
                StatusOperation.Error => result,
                StatusOperation.NotFound => result,
                _ => result
            };
        }
        
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while linking custom visualization to application");

            return OperationResult.Error<ApplicationVisualization>(e);
        }
    }

    public async Task<IOperationResult> RemoveApplicationAsync(int id, Guid applicationId, CancellationToken cToken = default)
    {
        try
        {
            var app = await _appRepo.GetAppAsync(applicationId, cToken);
            
            // The filter matches on the current user, so a user can only unlink rows they created.
            var result = await _applicationVisualizationRepository
                .GetAllWhereAsync(new ApplicationVisualizationRepositoryFilter
                {
                    UserId = new PropertyFilter<string> { Equal = await _usersService.GetCurrentUserIdAsync() },
                    VisualizationsId = new PropertyFilter<int> { Equal = id },
                    ApplicationId = new PropertyFilter<int> { Equal = app.Id }
                }, cToken);

            switch (result.Status)
            {
                case StatusOperation.Success:
                {
                    // Only the first matching row is deleted. If several rows share the same user,
                    // visualization and application, the others stay.
                    var deleteResult = await _applicationVisualizationRepository
                        .DeleteByEntityAsync(result.Result.FirstOrDefault(), cToken);

                    // A successful delete is rewrapped around its result. A failed delete is
                    // returned with its own status.
                    return deleteResult.Status == StatusOperation.Success ? OperationResult.Success(deleteResult.Result) : deleteResult;
                }
                case StatusOperation.Error:
                    return result;
                default:
                    // Any status other than Success or Error, including NotFound, is reported as
                    // NotFound with a null entity.
                    return OperationResult.NotFound<ApplicationVisualization>(null);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while unlinking custom visualization from application");

            return OperationResult.Error<ApplicationVisualization>(e);
        }
    }
}
