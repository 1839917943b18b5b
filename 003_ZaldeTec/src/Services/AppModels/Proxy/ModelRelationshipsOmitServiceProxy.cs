/*
 * Wraps another IModelRelationshipsService and hides or blocks relationships whose linked data set
 * fields the current user may not see, but only when the relationship's application has a section
 * access table. Create and change first run ValidateAsync from the base validator. Every
 * visibility check follows the same chain: check the table exists, load the field rows by id
 * through GetDataSetFieldsByIdsAsync, then pass them with the current user id to
 * RemoveOmitFieldsForUserAsync. Writes and single reads are denied if fewer fields come back than
 * were asked for. List reads drop any relationship whose fields did not both come back.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Implementation.DataSet;
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.Services.AppModels.Proxy;

/// <summary>
/// The database context goes to the ModelRelationshipsValidator base, which supplies ValidateAsync.
/// Every public method returns an operation result for errors thrown inside its try block instead
/// of throwing them.
/// </summary>
public sealed class ModelRelationshipsOmitServiceProxy
(
	IModelRelationshipsService originalService,
	ISectionAccessTablesService sectionAccessTablesService,
	ICurrentUserProvider currentUserProvider,
	IModelRelationshipRepository relationshipsRepository,
	IDataSetFieldRepository dataSetFieldRepository,
	ILogger<ModelRelationshipsOmitServiceProxy> logger,
	ZaldeTecDatabaseContext dbContext
) : ModelRelationshipsValidator(dbContext), IModelRelationshipsService
{
	/// <summary>
	/// The wrapped service does the real work: success paths either call it or return its result
	/// unchanged.
	/// </summary>
	private readonly IModelRelationshipsService _originalService = originalService;
	private readonly ISectionAccessTablesService _sectionAccessTablesService = sectionAccessTablesService;

	private readonly ICurrentUserProvider _currentUserProvider = currentUserProvider;

	private readonly IModelRelationshipRepository _relationshipsRepository = relationshipsRepository;

	private readonly IDataSetFieldRepository _dataSetFieldsRepository = dataSetFieldRepository;

	private readonly ILogger<ModelRelationshipsOmitServiceProxy> _logger = logger;

	/* Public methods */
	public async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(
		int relationshipId,
		ModelRelationshipChangeParams changeParams,
		CancellationToken cToken = default
	)
	{
		// These argument checks sit outside the try block, so a null or invalid argument throws to
		// the caller instead of becoming an Error result.
		ArgumentNullException.ThrowIfNull(changeParams);

		IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId);

		try
		{
			var existingRelationship = await _relationshipsRepository.GetByIdAsync(relationshipId, cToken);

			if (existingRelationship == null)
			{
				return OperationResult.NotFound<ModelRelationship>(
					new ModelRelationshipNotFoundException(relationshipId)
				);
			}

			// The new field ids are checked against the application of the stored relationship,
			// not one supplied by the caller.
			var validationResult = await ValidateAsync(
				changeParams.NewLeftFieldId,
				changeParams.NewRightFieldId,
				existingRelationship.ApplicationId,
				cToken
			);

			if (!validationResult.IsSuccess)
			{
				// The validator's failure status and exception are copied into a result of the
				// type this method returns.
				return new OperationResult<ModelRelationship>(validationResult.Status, validationResult.Exception);
			}

			// With no section access table in the application, no field filtering happens and the
			// change goes straight to the wrapped service.
			var sectionAccessTableExists =
				await _sectionAccessTablesService.CheckExistsInApplicationAsync(
					existingRelationship.ApplicationId,
					cToken
				);

			if (sectionAccessTableExists)
			{
				// The user must see both the fields being unlinked and the fields being linked.
				int[] fieldIds =
				[
					existingRelationship.LeftFieldId,
					existingRelationship.RightFieldId,
					changeParams.NewLeftFieldId,
					changeParams.NewRightFieldId
				];

				// Duplicates are removed so the count check below is fair. With old fields (5, 7)
				// and new fields (5, 9), the array shrinks from [5, 7, 5, 9] to [5, 7, 9], so
				// exactly three visible fields are required.
				List<int> distinctFieldIds = [];
				distinctFieldIds.AddRange(fieldIds.Distinct());

				fieldIds = distinctFieldIds.ToArray();

				// An id with no row in the repository is not returned here, so it counts as hidden
				// in the length check below.
				var availableFieldsList = await GetDataSetFieldsByIdsAsync(cToken, fieldIds);

				var availableFields = availableFieldsList;

				var omittedFieldsResult = await _sectionAccessTablesService.RemoveOmitFieldsForUserAsync(
					await _currentUserProvider.GetCurrentUserIdAsync(cToken),
					existingRelationship.ApplicationId,
					availableFields,
					cToken
				);

				// A failed filter step passes its own status and exception through, so the change
				// is not made.
				if (omittedFieldsResult.Status != StatusOperation.Success)
				{
					return new OperationResult<ModelRelationship>(
						omittedFieldsResult.Status,
						omittedFieldsResult.Exception
					);
				}

				var filteredFields = omittedFieldsResult.Result;

				// Fewer fields back than distinct ids asked for means at least one field is
				// omitted for this user.
				if (filteredFields.Count() < fieldIds.Length)
				{
					return OperationResult.AccessDenied<ModelRelationship>();
				}
			}

			return await _originalService.ChangeModelRelationshipAsync(relationshipId, changeParams, cToken);
		} catch (Exception e)
		{
			_logger.LogError(
				e,
				"An error occurred when check access by omit for changing the model relationship by id"
				+ " {relationshipId}.",
				relationshipId
			);

			return OperationResult.Error<ModelRelationship>(e);
		}
	}

	public async Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(
		ModelRelationshipCreationParams creationParams,
		CancellationToken cToken = default
	)
	{
		ArgumentNullException.ThrowIfNull(creationParams);

		// Only the field ids and the application id are needed for the checks; the whole
		// creationParams object is still passed on unchanged.
		var (leftFieldId, rightFieldId, applicationId, type) = creationParams;

		try
		{
			var validationResult = await ValidateAsync(leftFieldId, rightFieldId, applicationId, cToken);

			if (!validationResult.IsSuccess)
			{
				return new OperationResult<ModelRelationship>(validationResult.Status, validationResult.Exception);
			}

			var sectionAccessTableExists =
				await _sectionAccessTablesService.CheckExistsInApplicationAsync(applicationId, cToken);

			if (sectionAccessTableExists)
			{
				int[] fieldIds = [leftFieldId, rightFieldId];

				var availableFieldsList = await GetDataSetFieldsByIdsAsync(cToken, fieldIds);

				var availableFields = availableFieldsList;

				var omittedFieldsResult = await _sectionAccessTablesService.RemoveOmitFieldsForUserAsync(
					await _currentUserProvider.GetCurrentUserIdAsync(cToken),
					applicationId,
					availableFields,
					cToken
				);

				if (omittedFieldsResult.Status != StatusOperation.Success)
				{
					return new OperationResult<ModelRelationship>(
						omittedFieldsResult.Status,
						omittedFieldsResult.Exception
					);
				}

				var filteredFields = omittedFieldsResult.Result;

				// Both ends of the new relationship must stay visible after omitted fields are
				// removed.
				if (filteredFields.Count() < 2)
				{
					return OperationResult.AccessDenied<ModelRelationship>();
				}
			}

			return await _originalService.CreateModelRelationshipAsync(creationParams, cToken);
		} catch (Exception e)
		{
			_logger.LogError(e, "An error occurred when check access by omit for creating the model relationship.");

			return OperationResult.Error<ModelRelationship>(e);
		}
	}

	public async Task<IOperationResult<IEnumerable<InvalidModelRelationship>>>
		FindInvalidAppModelRelationshipsAsync(int applicationId, CancellationToken cToken = default)
	{
		try
		{
			var invalidRelationshipsResult = await _originalService.FindInvalidAppModelRelationshipsAsync(
				applicationId,
				cToken
			);

			// Despite its name, this is a flag for whether filtering is needed. Short-circuiting
			// means a failed or empty result from the wrapped service is returned as it is,
			// without querying the table.
			var invalidRelationships = invalidRelationshipsResult.IsSuccess
				&& invalidRelationshipsResult.Result.Any()
				&& await _sectionAccessTablesService.CheckExistsInApplicationAsync(applicationId, cToken);

			if (!invalidRelationships)
			{
				return invalidRelationshipsResult;
			}

			// Left and right ids are joined without removing duplicates. That is harmless here
			// because no count is compared, only membership.
			var fieldIds = invalidRelationshipsResult.Result.Select(relationship => relationship.LeftFieldId)
				.Concat(invalidRelationshipsResult.Result.Select(relationship => relationship.RightFieldId))
				.ToArray();

			var availableFieldsList = await GetDataSetFieldsByIdsAsync(cToken, fieldIds);

			var availableFields = availableFieldsList;

			var omittedFieldsResult = await _sectionAccessTablesService.RemoveOmitFieldsForUserAsync(
				await _currentUserProvider.GetCurrentUserIdAsync(cToken),
				applicationId,
				availableFields,
				cToken
			);

			if (omittedFieldsResult.Status != StatusOperation.Success)
			{
				return new OperationResult<IEnumerable<InvalidModelRelationship>>(
					omittedFieldsResult.Status,
					omittedFieldsResult.Exception
				);
			}

			var filteredFields = omittedFieldsResult.Result;

			// A relationship is kept only if both of its field ids are among the visible fields.
			// For example, with relationships (1, 2) and (1, 3) and visible fields 1 and 2, only
			// (1, 2) remains.
			var filteredInvalidRelationshipsList = invalidRelationshipsResult.Result.Where(
				relationship =>
					filteredFields.Any(field => field.Id == relationship.LeftFieldId)
						&& filteredFields.Any(field => field.Id == relationship.RightFieldId)
			);

			// Materialising here runs the filter before the result is returned, not when the
			// caller enumerates it.
			var filteredInvalidRelationships = filteredInvalidRelationshipsList.ToArray();

			return OperationResult.Success(filteredInvalidRelationships);
		} catch (Exception e)
		{
			_logger.LogError(
				e,
				"An error occurred when check access by omit for getting invalid model relationships by"
				+ " application id {applicationId}.",
				applicationId
			);

			return OperationResult.Error<IEnumerable<InvalidModelRelationship>>(e);
		}
	}

	public async Task<IOperationResult<IEnumerable<ModelRelationship>>>
		GetAppModelRelationshipsAsync(int applicationId, CancellationToken cToken = default)
	{
		try
		{
			var relationshipsResult = await _originalService.GetAppModelRelationshipsAsync(applicationId, cToken);

			var checkAccess =
				relationshipsResult.IsSuccess
				&& relationshipsResult.Result.Any()
				&& await _sectionAccessTablesService.CheckExistsInApplicationAsync(applicationId, cToken);

			if (!checkAccess)
			{
				return relationshipsResult;
			}

			// Ids are read through the LeftField and RightField objects, so each returned
			// relationship is expected to carry both.
			var fieldIds = relationshipsResult.Result.Select(relationship => relationship.LeftField.Id)
				.Concat(relationshipsResult.Result.Select(relationship => relationship.RightField.Id))
				.ToArray();

			var availableFieldsList = await GetDataSetFieldsByIdsAsync(cToken, fieldIds);

			var availableFields = availableFieldsList;

			var omittedFieldsResult = await _sectionAccessTablesService.RemoveOmitFieldsForUserAsync(
				await _currentUserProvider.GetCurrentUserIdAsync(cToken),
				applicationId,
				availableFields,
				cToken
			);

			if (omittedFieldsResult.Status != StatusOperation.Success)
			{
				return new OperationResult<IEnumerable<ModelRelationship>>(
					omittedFieldsResult.Status,
					omittedFieldsResult.Exception
				);
			}

			var filteredFields = omittedFieldsResult.Result;

			var filteredRelationshipsList = relationshipsResult.Result.Where(
				relationship =>
					filteredFields.Any(field => field.Id == relationship.LeftField.Id)
						&& filteredFields.Any(field => field.Id == relationship.RightField.Id)
			);

			var filteredRelationships = filteredRelationshipsList.ToArray();

			return OperationResult.Success(filteredRelationships);
		} catch (Exception e)
		{
			_logger.LogError(
				e,
				"An error occurred when check access by omit for getting model relationships by"
				+ " application id {applicationId}.",
				applicationId
			);

			return OperationResult.Error<IEnumerable<ModelRelationship>>(e);
		}
	}

	public async Task<IOperationResult<ModelRelationship>> GetModelRelationshipByIdAsync(
		int relationshipId,
		CancellationToken cToken = default
	)
	{
		try
		{
			var relationshipResult = await _originalService.GetModelRelationshipByIdAsync(relationshipId, cToken);

			// Only a successful lookup is checked further; any failure from the wrapped service is
			// returned unchanged.
			var checkAccess =
				relationshipResult.IsSuccess
				&& await _sectionAccessTablesService.CheckExistsInApplicationAsync(
					relationshipResult.Result.ApplicationId,
					cToken
				);

			if (!checkAccess)
			{
				return relationshipResult;
			}

			var relationship = relationshipResult.Result;

			var fieldIds = new[] { relationship.LeftField.Id, relationship.RightField.Id };

			var availableFieldsList = await GetDataSetFieldsByIdsAsync(cToken, fieldIds);

			var availableFields = availableFieldsList;

			var omittedFieldsResult = await _sectionAccessTablesService.RemoveOmitFieldsForUserAsync(
				await _currentUserProvider.GetCurrentUserIdAsync(cToken),
				relationship.ApplicationId,
				availableFields,
				cToken
			);

			if (omittedFieldsResult.Status != StatusOperation.Success)
			{
				return new OperationResult<ModelRelationship>(
					omittedFieldsResult.Status,
					omittedFieldsResult.Exception
				);
			}

			var filteredFields = omittedFieldsResult.Result;

			// Even though the wrapped read succeeded, the relationship is withheld unless both of
			// its fields survive the filter.
			if (filteredFields.Count() < 2)
			{
				return OperationResult.AccessDenied<ModelRelationship>();
			}

			// The original result object is returned as is once access is confirmed.
			return relationshipResult;
		} catch (Exception e)
		{
			_logger.LogError(
				e,
				"An error occurred when check access by omit for getting the model relationship by"
				+ " id {relationshipId}.",
				relationshipId
			);

			return OperationResult.Error<ModelRelationship>(e);
		}
	}

	public async Task<IOperationResult>
		RemoveModelRelationshipByIdAsync(int relationshipId, CancellationToken cToken = default)
	{
		try
		{
			// This calls the proxy's own lookup, not the wrapped one, so removal obeys the same
			// visibility rule as reading by id.
			var existingRelationship = await GetModelRelationshipByIdAsync(relationshipId, cToken);

			// A not-found, access-denied or error result from the lookup is returned instead of
			// deleting anything.
			return existingRelationship.IsSuccess
				? await _originalService.RemoveModelRelationshipByIdAsync(relationshipId, cToken)
				: existingRelationship;
		} catch (Exception e)
		{
			_logger.LogError(
				e,
				"An error occurred when check access by omit for removing the model relationship by id"
				+ " {relationshipId}.",
				relationshipId
			);

			return OperationResult.Error(e);
		}
	}

	/// <summary>
	/// Loads the field rows for the given ids through the repository. The cancellation token comes
	/// first because the params array must be the last parameter. A non-successful repository
	/// status is thrown, not returned, and each caller's catch block turns it into an Error result.
	/// </summary>
	private async Task<List<DataSetFieldRepositoryModel>>
		GetDataSetFieldsByIdsAsync(CancellationToken cToken = default, params int[] dataSetFieldIds)
	{
		var dataSetFieldsResult = await _dataSetFieldsRepository.GetAllWhereAsync(
			new DataSetFieldRepositoryFilter
			{
				FieldId = new() { ContainsIn = dataSetFieldIds }
			},
			cToken: cToken
		);

		if (dataSetFieldsResult.Status != StatusOperation.Success)
		{
			// The repository's own exception is preferred; a generic one naming the status is
			// thrown only if it gave none.
			throw dataSetFieldsResult.Exception
				?? new Exception(
					$"Unsuccessful status ({dataSetFieldsResult.Status}), when getting data set fields from"
					+ " repository."
				);
		}

		return dataSetFieldsResult.Result;
	}
}
