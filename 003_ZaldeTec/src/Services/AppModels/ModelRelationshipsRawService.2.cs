/*
 * Stores and checks relationships between two dataset fields of an application, kept in the
 * ModelRelationshipsRaw set of the base class's database context. Create and change run the same
 * pipeline: identifier checks, the base ValidateAsync on the field ids, rejection of the None
 * type, mapping to the raw relationship enum, and a check by the data-source handler of the left
 * field's dataset before anything is saved. Read methods load entities without tracking and turn
 * them into ModelRelationship results through the static Map, which needs both field navigations
 * loaded. Each public method catches exceptions, logs them and returns an error operation result
 * instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Models.DatasetSettingFormats;
using ZaldeTec.Models.ETL;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.AppModels;

public sealed class ModelRelationshipsRawService : ModelRelationshipsServiceBase
{
    /// <summary>
    /// Used by every public method's catch block, and by the per-relationship loop when searching
    /// for invalid relationships.
    /// </summary>
    private readonly ILogger<ModelRelationshipsRawService> _logger;
    /// <summary>
    /// Only removal uses this, to update the owning application's modified info after the delete is
    /// saved.
    /// </summary>
    private readonly IApplicationModifiedInfoService _appModifiedInfoService;

    public ModelRelationshipsRawService(
        ZaldeTecDatabaseContext dbContext,
        IDataHandlersService dataHandlersService,
        ILogger<ModelRelationshipsRawService> logger,
        IApplicationModifiedInfoService appModifiedInfoService) : base(dbContext, dataHandlersService)
    {
        _logger = logger;
        _appModifiedInfoService = appModifiedInfoService;
    }

    #region Private methods

    /// <summary>
    /// Returns a tracked entity, which is why change and remove use it: Update and Remove then act
    /// on the instance EF Core already follows. Field navigations are not loaded here.
    /// </summary>
    private ValueTask<Models.ModelRelationships.ModelRelationshipRaw?> FindRelationshipAsync(int relationshipId,
        CancellationToken cToken = default)
    {
        // Throws for zero or negative ids; callers run this inside their try block, so a bad id
        // becomes an error result.
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId);

        return _db.ModelRelationshipsRaw.FindAsync([relationshipId], cToken);
    }

    /// <summary>
    /// Turns a loaded raw entity into a ModelRelationship by mapping each field with the
    /// field-level Map overload and converting the stored type back to the public enum.
    /// </summary>
    private static ModelRelationship Map(Models.ModelRelationships.ModelRelationshipRaw source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Both navigations must have been loaded with Include, otherwise this throws before any
        // mapping happens.
        ArgumentNullException.ThrowIfNull(source.LeftField);
        ArgumentNullException.ThrowIfNull(source.RightField);

        return new ModelRelationship(source.Id, Map(source.LeftField), Map(source.RightField), source.ApplicationId,
            BasicApplicationMapper.MapToModelRelationshipType(source.ModelRelationshipType));
    }

    #endregion

    #region ModelRelationshipServiceBase methods

    /// <summary>
    /// Builds the existence predicate with the base helper and asks the database, so the answer
    /// reflects stored rows, not tracked changes.
    /// </summary>
    protected override Task<bool> IsExistModelRelationshipAsync(int leftFieldId, int rightFieldId, int applicationId,
        CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(leftFieldId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(rightFieldId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);

        // Field and application ids are matched together; the same field pair in another
        // application does not count as existing.
        var expression = CreateExpressionCheckExistRelationship(leftFieldId, rightFieldId, applicationId);

        return _db.ModelRelationshipsRaw.AnyAsync(expression, cToken);
    }

    /// <summary>
    /// Order matters: the relationship must exist, the new fields must pass validation against the
    /// relationship's own application, the type must not be None, and the data source must accept
    /// the connection before the entity is changed and saved.
    /// </summary>
    public override async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(
        int relationshipId, ModelRelationshipChangeParams changeParams, CancellationToken cToken = default)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(changeParams);
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId);

            var relationship = await FindRelationshipAsync(relationshipId, cToken);
            if (relationship == null)
            {
                return OperationResult.NotFound<ModelRelationship>(
                    new ModelRelationshipNotFoundException(relationshipId));
            }

            // Check validation new columns ids.
            var validationResult = await ValidateAsync(changeParams.NewLeftFieldId, changeParams.NewRightFieldId,
                relationship.ApplicationId, cToken);
            if (!validationResult.IsSuccess)
            {
                // Passes on the validation's own status and exception, so a not-found result from
                // validation stays not-found rather than becoming a generic error.
                return new OperationResult<ModelRelationship>(validationResult.Status, validationResult.Exception);
            }

            // None is refused for raw relationships, and this happens only after the field
            // validation has passed.
            if (changeParams.NewType == ModelRelationshipType.None)
            {
                return OperationResult.Error<ModelRelationship>(
                    new ModelRelationshipRawSetNoneTypeException(relationshipId));
            }

            var modelRelationshipType = BasicApplicationMapper.MapToModelRelationshipRawType(changeParams.NewType);

            var validConnection = await CheckValidConnectionAsync(changeParams.NewLeftFieldId,
                changeParams.NewRightFieldId, modelRelationshipType, cToken);

            if (!validConnection)
            {
                return OperationResult.Error<ModelRelationship>(
                    new ModelRelationshipValidationException(changeParams.NewLeftFieldId,
                        changeParams.NewRightFieldId));
            }

            relationship.LeftFieldId = changeParams.NewLeftFieldId;
            relationship.RightFieldId = changeParams.NewRightFieldId;
            relationship.ModelRelationshipType = modelRelationshipType;

            // The entity is already tracked from FindAsync; Update marks it modified so the three
            // new values are written by SaveChangesAsync.
            _db.ModelRelationshipsRaw.Update(relationship);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(Map(relationship));
        }
        catch (Exception e)
        {
            // Argument and identifier exceptions thrown inside the try also end up here and are
            // returned as error results, not rethrown.
            _logger.LogError(e, "An error occurred when changing model relationship raw by id {relationshipId}.",
                relationshipId);

            return OperationResult.Error<ModelRelationship>(e);
        }
    }

    /// <summary>
    /// Picks the data-source handler from the left field's dataset only and lets it decide whether
    /// the two fields can be connected with the given type.
    /// </summary>
    private async Task<bool> CheckValidConnectionAsync(int leftFieldId, int rightFieldId,
        Core.Enums.ModelRelationshipType relationshipType, CancellationToken cToken = default)
    {
        // FirstAsync throws when the left field does not exist; the callers' catch blocks turn
        // that into an error result. DataSet and DataSource are included so the handler lookup has
        // what it needs.
        var leftDac = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
            .ThenInclude(x => x.DataSource)
            .FirstAsync(x => x.Id == leftFieldId, cToken);

        var handler = _dataHandlersService.GetDatabaseSourceHandler(leftDac.DataSet, false);
        return await handler.ValidateModelConnection(leftFieldId, rightFieldId, relationshipType, cToken);
    }

    public override async Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(
        ModelRelationshipCreationParams creationParams,
        CancellationToken cToken = default)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(creationParams);
            // Deconstruction order is left field, right field, application, type.
            var (leftFieldId, rightFieldId, applicationId, modelRelationshipType) = creationParams;

            // Check exist model relationship.
            var existRelationship =
                await IsExistModelRelationshipAsync(leftFieldId, rightFieldId, applicationId, cToken);
            // The duplicate check comes first, so an existing pair is reported as a duplicate even
            // before its fields are validated. Non-positive ids throw inside the existence check
            // and become an error result.
            if (existRelationship)
            {
                return OperationResult.Error<ModelRelationship>(
                    new ModelRelationshipIsExistException(leftFieldId, rightFieldId, applicationId));
            }

            var validationResult = await ValidateAsync(leftFieldId, rightFieldId, applicationId, cToken);
            if (!validationResult.IsSuccess)
            {
                return new OperationResult<ModelRelationship>(validationResult.Status, validationResult.Exception);
            }

            // None is rejected here too; this exception is built without a relationship id because
            // nothing has been stored yet.
            if (modelRelationshipType == ModelRelationshipType.None)
            {
                return OperationResult.Error<ModelRelationship>(new ModelRelationshipRawSetNoneTypeException());
            }

            var modelRelationshipRawType = BasicApplicationMapper.MapToModelRelationshipRawType(modelRelationshipType);

            var validConnection =
                await CheckValidConnectionAsync(leftFieldId, rightFieldId, modelRelationshipRawType, cToken);

            if (!validConnection)
            {
                return OperationResult.Error<ModelRelationship>(
                    new ModelRelationshipValidationException(leftFieldId, rightFieldId));
            }

            var modelRelationshipRaw = new Models.ModelRelationships.ModelRelationshipRaw
            {
                LeftFieldId = leftFieldId,
                RightFieldId = rightFieldId,
                ApplicationId = applicationId,
                ModelRelationshipType = modelRelationshipRawType,
            };

            // Map runs only after SaveChangesAsync, so the returned relationship carries the
            // entity's Id as it is after saving.
            _db.ModelRelationshipsRaw.Add(modelRelationshipRaw);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(Map(modelRelationshipRaw));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred when creating model relationship raw.");

            return OperationResult.Error<ModelRelationship>(e);
        }
    }

    /// <summary>
    /// Returns the relationships of an application that its data source no longer accepts; a
    /// relationship whose check throws is also counted as invalid.
    /// </summary>
    public override async Task<IOperationResult<IEnumerable<InvalidModelRelationship>>>
        FindInvalidAppModelRelationshipsAsync(int applicationId, CancellationToken cToken = default)
    {
        try
        {
            // Check exist application.
            var existApplication = await IsExistApplicationAsync(applicationId);

            if (!existApplication)
            {
                return OperationResult.NotFound<IEnumerable<InvalidModelRelationship>>(
                    new ApplicationNotFoundException(applicationId));
            }

            var modelRelationships = await _db.ModelRelationshipsRaw
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId)
                .ToListAsync(cToken);

            // With no relationships there is nothing to check and no data source is looked up.
            if (modelRelationships.Count == 0)
            {
                return OperationResult.Success(Enumerable.Empty<InvalidModelRelationship>());
            }

            // We search data source in first model relationship because all models must be sam for select data source.
            var left = await _db.DataSetFields
                .AsNoTracking()
                .Include(x => x.DataSet)
                .ThenInclude(x => x.DataSource)
                .FirstAsync(x => x.Id == modelRelationships[0].LeftFieldId, cToken);

            var dataSourceHandler = _dataHandlersService.GetDatabaseSourceHandler(left.DataSet, false);

            // Capacity is set for the worst case, in which every relationship is invalid.
            var invalidModelRelationships = new List<InvalidModelRelationship>(modelRelationships.Count);

            foreach (var relationship in modelRelationships)
            {
                // Each relationship has its own try, so one failing check marks only that
                // relationship invalid instead of ending the whole search. Example: three
                // relationships, one check returns false and one throws, so the result has two
                // entries.
                try
                {
                    var validConnection = await dataSourceHandler.ValidateModelConnection(
                        relationship.LeftFieldId, relationship.RightFieldId, relationship.ModelRelationshipType, cToken);

                    if (!validConnection)
                    {
                        invalidModelRelationships.Add(BasicApplicationMapper.MapToInvalidModelRelationship(relationship));
                    }
                }
                catch (TokenMissingException)
                {
                    // A missing token stops the loop; the outer catch then logs it and returns an
                    // error for the whole call, not a partial list.
                    throw;
                }
                catch (Exception e)
                {
                    _logger.LogError(e,
                        "An error occurred while validating model relationship raw by id {relationshipId}.",
                        relationship.Id);

                    invalidModelRelationships.Add(BasicApplicationMapper.MapToInvalidModelRelationship(relationship));
                }
            }

            return OperationResult.Success(invalidModelRelationships);
        }
        catch (Exception e)
        {
            _logger.LogError(e,
                "An error occurred while getting invalid model relationships raw by application id {applicationId}.",
                applicationId);

            return OperationResult.Error<IEnumerable<InvalidModelRelationship>>(e);
        }
    }

    public override async Task<IOperationResult<IEnumerable<ModelRelationship>>> GetAppModelRelationshipsAsync(
        int applicationId,
        CancellationToken cToken = default)
    {
        try
        {
            var existApplication = await IsExistApplicationAsync(applicationId, cToken);
            if (!existApplication)
            {
                return OperationResult.NotFound<IEnumerable<ModelRelationship>>(
                    new ApplicationNotFoundException(applicationId));
            }

            // Both field navigations are included because Map throws when either is null. The
            // final Select with Map is a top-level projection, which EF Core evaluates on the
            // client after the query runs.
            var modelRelationships = await _db.ModelRelationshipsRaw
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => Map(x))
                .ToListAsync(cToken);

            // The list is returned as an IEnumerable, so an application without relationships
            // gives a successful empty result.
            return OperationResult.Success<IEnumerable<ModelRelationship>>(modelRelationships);
        }
        catch (Exception e)
        {
            _logger.LogError(e,
                "An error occurred when getting model relationships raw by application id {applicationId}.",
                applicationId);

            return OperationResult.Error<IEnumerable<ModelRelationship>>(e);
        }
    }

    public override async Task<IOperationResult<ModelRelationship>> GetModelRelationshipByIdAsync(int relationshipId,
        CancellationToken cToken = default)
    {
        try
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId);

            // Loaded without tracking and with both fields, so Map can run; a missing id gives
            // null and then a not-found result.
            var relationship = await _db.ModelRelationshipsRaw
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken);

            if (relationship == null)
            {
                return OperationResult.NotFound<ModelRelationship>(
                    new ModelRelationshipNotFoundException(relationshipId));
            }

            return OperationResult.Success(Map(relationship));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred when getting model relationship raw by id {relationshipId}.",
                relationshipId);

            return OperationResult.Error<ModelRelationship>(e);
        }
    }

    public override async Task<IOperationResult> RemoveModelRelationshipByIdAsync(int relationshipId,
        CancellationToken cToken = default)
    {
        try
        {
            // The identifier check inside FindRelationshipAsync runs within this try, so a bad id
            // returns an error, not an exception.
            var relationship = await FindRelationshipAsync(relationshipId, cToken);
            if (relationship == null)
            {
                return OperationResult.NotFound(new ModelRelationshipNotFoundException(relationshipId));
            }

            _db.ModelRelationshipsRaw.Remove(relationship);
            await _db.SaveChangesAsync(cToken);

            // Runs only after the delete is saved; the ApplicationId is read from the entity
            // object, which still holds it after removal. The result of the Try call is not
            // inspected.
            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(relationship.ApplicationId);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred when removing model relationship raw by id {relationshipId}.",
                relationshipId);

            return OperationResult.Error(e);
        }
    }

    #endregion
}
