/*
 * Routes every model-relationship operation to one of several IModelRelationshipsService
 * implementations, chosen by the relationship type that the owning application uses. Each public
 * method first resolves that type through one of two private helpers. One works from an
 * application id, after confirming the application exists. The other works from a relationship id,
 * by reading the relationship's ApplicationId. A failed resolution is returned without calling any
 * implementation; a successful one goes to the selection strategy, and the chosen implementation's
 * result is returned unchanged. Exceptions inside a public method, including argument checks and
 * cancellation, are logged and returned as Error results instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.SelectionStrategies;

namespace ZaldeTec.Services.AppModels.Proxy;

/// <summary>
/// Implements the same interface as the implementations it selects between, adding only type
/// resolution, logging and error wrapping around each call.
/// </summary>
public sealed class ModelRelationshipsSelectionServiceProxy(
    // private services
    ZaldeTecDatabaseContext dbContext,
    ISelectionStrategy<IModelRelationshipsService, RelationshipTypeUsedInModel> serviceSelector,
    ILogger<ModelRelationshipsSelectionServiceProxy> logger,

    // external services
    IDeterminableRelationshipTypeInModel modelTypeService
) : IModelRelationshipsService
{
    private readonly ZaldeTecDatabaseContext _db = dbContext;

    /// <summary>
    /// Get is only reached with a type taken from a Success result, which both helpers produce only
    /// when the type service did not answer None.
    /// </summary>
    private readonly ISelectionStrategy<IModelRelationshipsService, RelationshipTypeUsedInModel>
        _serviceSelector = serviceSelector;

    private readonly ILogger<ModelRelationshipsSelectionServiceProxy> _logger = logger;

    /// <summary>
    /// Answers the relationship type for an application id; both helpers turn a None answer into an
    /// Error carrying ApplicationIsNotLinkedDataSetsException.
    /// </summary>
    private readonly IDeterminableRelationshipTypeInModel _modelTypeService = modelTypeService;

    #region Private methods

    /// <summary>
    /// Existence is checked first so that an unknown app gives NotFound. None from the type
    /// service, for an app that does exist, gives an Error result with
    /// ApplicationIsNotLinkedDataSetsException. On failure the result carries None or no
    /// value, so callers must check IsSuccess before reading Result.
    /// </summary>
    private async Task<IOperationResult<RelationshipTypeUsedInModel>>
        DetermineRelationshipTypeUsedInModelByAppIdAsync(int applicationId,
            CancellationToken cToken = default)
    {


      // Runs before any query; when called from a public method, any exception it throws is caught
      // there and returned as an Error result.
      IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(
        applicationId,
        IdentifierType.Undefined,
        nameof(applicationId),
        nameof(DetermineRelationshipTypeUsedInModelByAppIdAsync)
      );

      // AnyAsync only tests for a matching row and loads no entity.
      var isAppExist = await _db.Applications
        .AnyAsync(x => x.Id == applicationId, cToken);

      if (!isAppExist)
        return OperationResult.NotFound(new ApplicationNotFoundException(applicationId),
          RelationshipTypeUsedInModel.None);

      var result = await _modelTypeService.DetermineRelationshipTypeUsedInModelAsync(applicationId, cToken);

      return result is RelationshipTypeUsedInModel.None
        ? OperationResult.Error<RelationshipTypeUsedInModel>(
            new ApplicationIsNotLinkedDataSetsException(applicationId))
        : OperationResult.Success(result);
    }

    /// <summary>
    /// Resolves the type through the relationship's owning application, without a separate query on
    /// Applications. A missing relationship gives NotFound with ModelRelationshipNotFoundException
    /// and the None value. Example: relationship 7 stored with ApplicationId 3, and the type
    /// service answers None, giving Error with ApplicationIsNotLinkedDataSetsException(3).
    /// </summary>
    private async Task<IOperationResult<RelationshipTypeUsedInModel>>
        DefineRelationshipTypeUsedInModelByIdAsync(int relationshipId,
            CancellationToken cToken = default)
    {
      IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(
        relationshipId,
        IdentifierType.Undefined,
        nameof(relationshipId),
        nameof(DefineRelationshipTypeUsedInModelByIdAsync)
      );

      // The whole row is loaded only to read ApplicationId, and the null-conditional turns a
      // missing row into a null appId. SingleOrDefaultAsync throws if more than one row matches
      // the id.
      var appId = (await _db.ModelRelationshipsBase
        .SingleOrDefaultAsync(x => x.Id == relationshipId, cToken))?.ApplicationId;

      if (appId is null)
        return OperationResult.NotFound(new ModelRelationshipNotFoundException(relationshipId),
          RelationshipTypeUsedInModel.None);

      var result = await _modelTypeService.DetermineRelationshipTypeUsedInModelAsync(appId.Value, cToken);

      return result is RelationshipTypeUsedInModel.None
        ? OperationResult.Error<RelationshipTypeUsedInModel>(
            new ApplicationIsNotLinkedDataSetsException(appId.Value))
        : OperationResult.Success(result);
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Routes by the relationship's own id, so an unknown id returns NotFound before any
    /// implementation is called.
    /// </summary>
    public async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(
        int relationshipId,
        ModelRelationshipChangeParams changeParams,
        CancellationToken cToken = default)
    {
      try
      {
        var result = await DefineRelationshipTypeUsedInModelByIdAsync(relationshipId, cToken);

        // Only the failure's status and exception are carried into the new result type. The
        // None value is dropped.
        if (!result.IsSuccess)
          return new OperationResult<ModelRelationship>(result.Status, result.Exception);

        var type = result.Result;

        // The implementation's result is returned as it is, so its status and exception reach the
        // caller directly.
        return await _serviceSelector
          .Get(type)
          .ChangeModelRelationshipAsync(relationshipId, changeParams, cToken);
      }
      catch (Exception exc)
      {
        // Reached for exceptions from the helper, the selector or the chosen implementation alike,
        // including cancellation; the message speaks of strategy selection in every case.
        _logger.LogError(exc, $"An error occurred when selecting a strategy for" +
                              $" changing the model relationship by id {relationshipId}.");

        return OperationResult.Error<ModelRelationship>(exc);
      }
    }

    public async Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(
        ModelRelationshipCreationParams creationParams,
        CancellationToken cToken = default)
    {
      try
      {
        // Inside the try, so a null argument is logged and returned as an Error result rather than
        // thrown to the caller.
        ArgumentNullException.ThrowIfNull(creationParams);

        // Routing uses the application named in the parameters, so a missing application gives
        // NotFound before creation is attempted.
        var result = await DetermineRelationshipTypeUsedInModelByAppIdAsync(creationParams.ApplicationId, cToken);

        if (!result.IsSuccess)
          return new OperationResult<ModelRelationship>(result.Status, result.Exception);

        var type = result.Result;

        return await _serviceSelector
          .Get(type)
          .CreateModelRelationshipAsync(creationParams, cToken);
      }
      catch (Exception exc)
      {
        _logger.LogError(exc, $"An error occurred when selecting a strategy for" +
                              $" creation the model relationship.");

        return OperationResult.Error<ModelRelationship>(exc);
      }
    }

    /// <summary>
    /// An application with no linked data sets yields an Error from the helper rather than an empty
    /// sequence.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<InvalidModelRelationship>>>
        FindInvalidAppModelRelationshipsAsync(int applicationId,
            CancellationToken cToken = default)
    {
      try
      {
        var result = await DetermineRelationshipTypeUsedInModelByAppIdAsync(applicationId, cToken);

        if (!result.IsSuccess)
          return new OperationResult<IEnumerable<InvalidModelRelationship>>(result.Status, result.Exception);

        var type = result.Result;

        return await _serviceSelector
          .Get(type)
          .FindInvalidAppModelRelationshipsAsync(applicationId, cToken);
      }
      catch (Exception exc)
      {
        _logger.LogError(exc, $"An error occurred when selecting a strategy for" +
                              $" finding invalid model relationships by application" +
                              $" id {applicationId}.");

        return OperationResult.Error<IEnumerable<InvalidModelRelationship>>(exc);
      }
    }

    /// <summary>
    /// Resolves the type the same way as the search for invalid relationships, so the same NotFound
    /// and Error cases apply before any implementation is asked.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<ModelRelationship>>>
        GetAppModelRelationshipsAsync(int applicationId,
            CancellationToken cToken = default)
    {
      try
      {
        var result = await DetermineRelationshipTypeUsedInModelByAppIdAsync(applicationId, cToken);

        if (!result.IsSuccess)
          return new OperationResult<IEnumerable<ModelRelationship>>(result.Status, result.Exception);

        var type = result.Result;

        return await _serviceSelector
          .Get(type)
          .GetAppModelRelationshipsAsync(applicationId, cToken);
      }
      catch (Exception exc)
      {
        _logger.LogError(exc, $"An error occurred when selecting a strategy for" +
                              $" getting model relationships by application id {applicationId}.");

        return OperationResult.Error<IEnumerable<ModelRelationship>>(exc);
      }
    }

    /// <summary>
    /// A relationship id that does not exist is reported as NotFound by the helper itself, before
    /// any implementation is asked.
    /// </summary>
    public async Task<IOperationResult<ModelRelationship>>
        GetModelRelationshipByIdAsync(int relationshipId,
            CancellationToken cToken = default)
    {
      try
      {
        var result = await DefineRelationshipTypeUsedInModelByIdAsync(relationshipId, cToken);

        if (!result.IsSuccess)
          return new OperationResult<ModelRelationship>(result.Status, result.Exception);

        var type = result.Result;

        return await _serviceSelector
          .Get(type)
          .GetModelRelationshipByIdAsync(relationshipId, cToken);
      }
      catch (Exception exc)
      {
        _logger.LogError(exc, $"An error occurred when selecting a strategy for" +
                              $" getting the model relationship by id {relationshipId}.");

        return OperationResult.Error<ModelRelationship>(exc);
      }
    }

    /// <summary>
    /// Unlike the other public methods, this returns the non-generic IOperationResult, so the
    /// helper's failed result needs no rewrapping.
    /// </summary>
    public async Task<IOperationResult> RemoveModelRelationshipByIdAsync(int relationshipId,
        CancellationToken cToken = default)
    {
      try
      {
        var result = await DefineRelationshipTypeUsedInModelByIdAsync(relationshipId, cToken);

        // A failure is passed on as it is, through the non-generic interface.
        if (!result.IsSuccess)
          return result;

        var type = result.Result;

        // The removal itself and its result come entirely from the implementation chosen for the
        // relationship's type.
        return await _serviceSelector
          .Get(type)
          .RemoveModelRelationshipByIdAsync(relationshipId, cToken);
      }
      catch (Exception exc)
      {
        _logger.LogError(exc, $"An error occurred when selecting a strategy for" +
                              $" removing the model relationship by id {relationshipId}.");

        return OperationResult.Error<ModelRelationship>(exc);
      }
    }

    #endregion
}
