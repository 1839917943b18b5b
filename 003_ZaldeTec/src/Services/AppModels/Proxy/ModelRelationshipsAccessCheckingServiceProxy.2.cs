using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.Interfaces.Users;

namespace ZaldeTec.Services.AppModels.Proxy;

/// <summary>
/// Class that allows to perform access checking before calling the original model relationships service methods.
/// </summary>
public class ModelRelationshipsAccessCheckingServiceProxy : IModelRelationshipsService
{
	private readonly IModelRelationshipsService _originalService;
	private readonly IResourceService _resourceService;
	private readonly ICurrentUserProvider _currentUserProvider;
	private readonly ZaldeTecDatabaseContext _db;
	private readonly ILogger<ModelRelationshipsAccessCheckingServiceProxy> _logger;

	
	public ModelRelationshipsAccessCheckingServiceProxy(IModelRelationshipsService originalService, 
		IResourceService resourceService, ICurrentUserProvider currentUserProvider, ZaldeTecDatabaseContext db,
		ILogger<ModelRelationshipsAccessCheckingServiceProxy> logger)
	{
		_originalService = originalService;
		_resourceService = resourceService;
		_currentUserProvider = currentUserProvider;
		_db = db;
		_logger = logger;
	}

	/// <summary>
	/// Loads the relationship with its application and that application's directory, because every
	/// caller reads app.Directory next. Returns null when no relationship has this id. AsNoTracking
	/// keeps these entities out of the change tracker, and SingleOrDefaultAsync throws if more than
	/// one row matches.
	/// </summary>
	private async Task<Application?> FindApplicationByRelationshipIdAsync(int relationshipId,
		CancellationToken cToken = default)
	{
		// Throws for zero or negative ids. Callers run this inside their try blocks, so such an id
		// ends as a logged Error result rather than NotFound.
		IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId);

		return (await _db.ModelRelationshipsBase.AsNoTracking()
			.Include(x => x.Application)
			.ThenInclude(x => x.Directory)
			.SingleOrDefaultAsync(x => x.Id == relationshipId, cToken))?.Application;
	}
	
	/// <summary>
	/// Unlike the relationship lookup, this query is tracked and uses FirstOrDefaultAsync.
	/// Directory is included because every caller dereferences app.Directory.
	/// </summary>
	private Task<Application?> FindApplicationByIdAsync(int appId, CancellationToken cToken = default)
	{
		IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(appId);

		return _db.Applications.Include(x => x.Directory)
			.FirstOrDefaultAsync(x => x.Id == appId, cToken);
	}

	/// <summary>
	/// An enriched version of the original model relationship changing method, which performs access checks
	/// before invoking the original method logic.
	/// </summary>
	/// <param name="relationshipId">An identifier of a model relationship instance to change.</param>
	/// <param name="changeParams">An object encapsulating parameter values to change a model relationship.</param>
	/// <param name="cToken">A token to cancel the operation.</param>
	/// <returns>An operation result object containing a model relationship changed data.</returns>
	public async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(int relationshipId,
		ModelRelationshipChangeParams changeParams, CancellationToken cToken = default)
	{
		try
		{
			var app = await FindApplicationByRelationshipIdAsync(relationshipId, cToken);

			if (app == null)
				return OperationResult.NotFound<ModelRelationship>(new ModelRelationshipNotFoundException(relationshipId));
			
			var currentUserId = await _currentUserProvider.GetCurrentUserIdAsync(cToken);

			// This is the owner path for personal directories; its exact rule is decided by
			// IsAccessibleAsPersonal.
			var isAccessible = app.Directory.IsAccessibleAsPersonal(currentUserId);
		
			// The && short-circuits, so the resource service is asked only for non-personal
			// directories. A personal directory can pass only through the owner path above.
			// Changing requires Update rights on the application.
			var isSharedAccessible = app.Directory.DirectoryType != DirectoryType.Personal && 
			               await _resourceService.IsResourceAccessible(currentUserId, ResourceType.Application, app.Id.ToString(),
				               ZaldeTecOperations.Update, cToken);

			// Either path is enough; access is denied only when both fail.
			if (!isAccessible && !isSharedAccessible)
				return OperationResult.AccessDenied<ModelRelationship>();
		
			// Exceptions from the original service are caught below as well, so they are logged
			// with the access-check message.
			return await _originalService.ChangeModelRelationshipAsync(relationshipId, changeParams, cToken);
		}
		catch (Exception ex)
		{
			// Every exception becomes an Error result and nothing propagates to the caller. This
			// includes OperationCanceledException raised through cToken.
			_logger.LogError(ex, $"An error occurred when check access for changing the model relationship by id {relationshipId}.");
			
			return OperationResult.Error<ModelRelationship>(ex);
		}
	}

	/// <summary>
	/// An enriched version of the original model relationship creating method, which performs access checks
	/// before invoking the original method logic.
	/// </summary>
	/// <param name="creationParams">The model relationship creation parameters.</param>
	/// <param name="cToken">A token to cancel the operation.</param>
	/// <returns>An operation result object containing a model relationship created data.</returns>
	public async Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(
		ModelRelationshipCreationParams creationParams, CancellationToken cToken = default)
	{
		try
		{
			// This is thrown inside the try, so a null argument comes back as a logged Error
			// result instead of an exception.
			ArgumentNullException.ThrowIfNull(creationParams);
			
			var app = await FindApplicationByIdAsync(creationParams.ApplicationId, cToken);

			if (app == null)
				return OperationResult.NotFound<ModelRelationship>(
					new ApplicationNotFoundException(creationParams.ApplicationId));
			
			var currentUserId = await _currentUserProvider.GetCurrentUserIdAsync(cToken);

			var isAccessible = app.Directory.IsAccessibleAsPersonal(currentUserId);
		
			// Same rule as for changing, except the shared path asks for Create rights on the
			// application.
			var isSharedAccessible = app.Directory.DirectoryType != DirectoryType.Personal && 
			               await _resourceService.IsResourceAccessible(currentUserId, ResourceType.Application, app.Id.ToString(),
				               ZaldeTecOperations.Create, cToken);

			if (!isAccessible && !isSharedAccessible)
				return OperationResult.AccessDenied<ModelRelationship>();
		
			return await _originalService.CreateModelRelationshipAsync(creationParams, cToken);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "An error occurred when check access for creating the model relationship.");
			
			return OperationResult.Error<ModelRelationship>(ex);
		}
	}

	/// <summary>
	/// An enriched version of the original model relationship getting method, which performs access checks
	/// before invoking the original method logic.
	/// </summary>
	/// <param name="applicationId">An application identifier to get model relationships for.</param>
	/// <param name="cToken">A token to cancel the operation.</param>
	/// <returns>An operation result object containing collection of model relationships of an application.</returns>
	public async Task<IOperationResult<IEnumerable<ModelRelationship>>> GetAppModelRelationshipsAsync(
		int applicationId, CancellationToken cToken = default)
	{
		try
		{
			var app = await FindApplicationByIdAsync(applicationId, cToken);
			
			if (app == null)
				return OperationResult.NotFound<IEnumerable<ModelRelationship>>(
					new ApplicationNotFoundException(applicationId));

			// Reading relies only on the resource service. Unlike change and create, a personal
			// directory's owner has no separate path here.
			var currentUserId = await _currentUserProvider.GetCurrentUserIdAsync(cToken);
			
			// Check access to the 'application' resource, which must be accessible to be able to get the model relationships.
			var isApplicationAccessible = await _resourceService.IsResourceAccessible(currentUserId, ResourceType.Application,
				applicationId.ToString(), ZaldeTecOperations.Read, cToken);

			// Both checks must pass, and the second call happens only if the first grants Read.
			// The Model resource is keyed by the application id, not by a model id.
			var isAccessible = isApplicationAccessible;
			
			// If application is accessible, check if the 'model' resource of app is accessible.
			if (isAccessible)
				isAccessible = await _resourceService.IsResourceAccessible(currentUserId, ResourceType.Model, applicationId.ToString(),
					ZaldeTecOperations.Read, cToken);

			if (!isAccessible)
				return OperationResult.AccessDenied<IEnumerable<ModelRelationship>>();
			
			return await _originalService.GetAppModelRelationshipsAsync(applicationId, cToken);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"An error occurred when check access for getting model relationships by application id {applicationId}.");
					
			return OperationResult.Error<IEnumerable<ModelRelationship>>(ex);
		}
	}

	public async Task<IOperationResult<IEnumerable<InvalidModelRelationship>>> FindInvalidAppModelRelationshipsAsync(
		int applicationId, CancellationToken cToken = default)
	{
		try
		{
			var app = await FindApplicationByIdAsync(applicationId, cToken);
			
			if (app == null)
				return OperationResult.NotFound<IEnumerable<InvalidModelRelationship>>(
					new ApplicationNotFoundException(applicationId));

			// Same two-step Read check as listing relationships: Application first, then Model,
			// both keyed by the application id.
			var currentUserId = await _currentUserProvider.GetCurrentUserIdAsync(cToken);
			
			// Check access to the 'application' resource, which must be accessible to be able to get the model relationships.
			var isAccessible = await _resourceService.IsResourceAccessible(currentUserId, ResourceType.Application,
				applicationId.ToString(), ZaldeTecOperations.Read, cToken);
			
			// If application is accessible, check if the 'model' resource of app is accessible.
			if (isAccessible)
				isAccessible = await _resourceService.IsResourceAccessible(currentUserId, ResourceType.Model, applicationId.ToString(),
					ZaldeTecOperations.Read, cToken);

			if (!isAccessible)
				return OperationResult.AccessDenied<IEnumerable<InvalidModelRelationship>>();
			
			return await _originalService.FindInvalidAppModelRelationshipsAsync(applicationId, cToken);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"An error occurred when check access for finding invalid model relationships by application id {applicationId}.");
					
			return OperationResult.Error<IEnumerable<InvalidModelRelationship>>(ex);
		}
	}

	public async Task<IOperationResult<ModelRelationship>> GetModelRelationshipByIdAsync(int relationshipId,
		CancellationToken cToken = default)
	{
		try
		{
			var app = await FindApplicationByRelationshipIdAsync(relationshipId, cToken);

			if (app == null)
				return OperationResult.NotFound<ModelRelationship>(new ModelRelationshipNotFoundException(relationshipId));

			// Permissions are checked on the application that owns the relationship. The id passed
			// to the resource service is app.Id, not relationshipId.
			var currentUserId = await _currentUserProvider.GetCurrentUserIdAsync(cToken);
			
			// Check access to the 'application' resource, which must be accessible to be able to get the model relationship.
			var isAccessible = await _resourceService.IsResourceAccessible(currentUserId, ResourceType.Application,
				app.Id.ToString(), ZaldeTecOperations.Read, cToken);
			
			// If application is accessible, check if the 'model' resource of app is accessible.
			if (isAccessible)
				isAccessible = await _resourceService.IsResourceAccessible(currentUserId, ResourceType.Model, app.Id.ToString(),
					ZaldeTecOperations.Read, cToken);

			if (!isAccessible)
				return OperationResult.AccessDenied<ModelRelationship>();
			
			return await _originalService.GetModelRelationshipByIdAsync(relationshipId, cToken);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"An error occurred when check access for getting the model relationship by id {relationshipId}.");
			
			return OperationResult.Error<ModelRelationship>(ex);
		}
	}

	/// <summary>
	/// An enriched version of the original model relationship removing method,
	/// which performs access checks before invoking the original method logic.
	/// </summary>
	/// <param name="relationshipId">An identifier of a model relationship instance to remove.</param>
	/// <param name="cToken">A token to cancel the operation.</param>
	/// <remarks>
	/// Only personal relationships ownership is checked in the current implementation.
	/// </remarks>
	/// <returns>An operation result object.</returns>
	public async Task<IOperationResult> RemoveModelRelationshipByIdAsync(int relationshipId,
		CancellationToken cToken = default)
	{
		try
		{
			var app = await FindApplicationByRelationshipIdAsync(relationshipId, cToken);
			
			if (app == null)
				return OperationResult.NotFound(new ModelRelationshipNotFoundException(relationshipId));
		
			var currentUserId = await _currentUserProvider.GetCurrentUserIdAsync(cToken);
			
			// Allow relationship removing only for personal unlocked directories and owner
			var isAccessible = app.Directory.DirectoryType == DirectoryType.Personal &&
			                   app.Directory.OwnerId == currentUserId && !app.Directory.Locked;
		
			// Removal has no resource-service path. Shared directories are always denied here, and
			// so is a locked personal directory, even for its owner.
			if (!isAccessible)
				return OperationResult.AccessDenied();
			
			return await _originalService.RemoveModelRelationshipByIdAsync(relationshipId, cToken);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"An error occurred when check access for removing the model relationship by id {relationshipId}.");
			
			return OperationResult.Error<ModelRelationship>(ex);
		}
	}
}
