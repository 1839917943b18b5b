/*
 * Manages relationships between pairs of dataset fields in the ModelRelationshipsRaw table: it
 * creates, changes, reads, removes and validates them, building on a base class that supplies the
 * database context, the data handlers service and shared validation helpers. Create and change run
 * their checks in a fixed order: existence or identifier checks, the base-class field and dataset
 * checks, rejection of the None type, and then a check by the data source handler of the left
 * field's dataset; only after all of these pass is anything saved. Most public methods log any
 * exception and return it as an error operation result. CheckIsAllRelationshipsValidAsync has no
 * outer catch. Both bulk checks load every relationship with its fields' datasets, data sources
 * and parameters, and use one handler, taken from the first relationship, for all of them.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ModelRelationship = ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationship;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ModelRelationshipRawType = ZaldeTec.Core.Enums.ModelRelationshipType;

namespace ZaldeTec.Services.AppModels;

/// <summary>
/// Raw-table implementation of the relationship service; each method works on the same scoped
/// database context, so entities loaded with tracking in one step can be seen by later steps of the
/// same call.
/// </summary>
public sealed class ModelRelationshipsRawService : ModelRelationshipsServiceBase
{
    #region Fields

    private readonly ILogger<ModelRelationshipsRawService> _logger;
    /// <summary>
    /// Only RemoveModelRelationshipByIdAsync uses this, to update the application's modified
    /// information after a delete.
    /// </summary>
    private readonly IApplicationModifiedInfoService _appModifiedInfoService;

    #endregion


    #region Constructors

    public ModelRelationshipsRawService(
        ZaldeTecDatabaseContext dbContext,
        IDataHandlersService dataHandlersService,
        ILogger<ModelRelationshipsRawService> logger,
        IApplicationModifiedInfoService appModifiedInfoService)
        : base(dbContext, dataHandlersService)
    {
        _logger = logger;
        _appModifiedInfoService = appModifiedInfoService;
    }

    #endregion


    #region Methods

    /// <summary>
    /// Rejects zero or negative ids, then uses FindAsync, which can return an entity the context
    /// already tracks without querying, or null when no row matches. The returned entity is
    /// tracked, so change and remove can edit or delete it directly.
    /// </summary>
    private ValueTask<ModelRelationshipRaw?> FindRelationshipAsync(int relationshipId, CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId);

        return _db.ModelRelationshipsRaw.FindAsync(
            keyValues: [relationshipId],
            cancellationToken: cToken);
    }

    /// <summary>
    /// Requires both field navigations to be loaded and throws ArgumentNullException otherwise, so
    /// every caller must Include them or have them filled in by tracking. Each field goes to the
    /// Map overload that takes a field, and the stored type is converted back to the DTO type.
    /// </summary>
    private static ModelRelationship Map(ModelRelationshipRaw source)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(source.LeftField);
        ArgumentNullException.ThrowIfNull(source.RightField);

        return new ModelRelationship(
            source.Id,
            Map(source.LeftField),
            Map(source.RightField),
            source.ApplicationId,
            source.ModelRelationshipType.MapToModelRelationshipType());
    }

    /// <summary>
    /// Throws for any non-positive id before querying, then asks the database whether a row matches
    /// the expression built by CreateExpressionCheckExistRelationship for these three ids.
    /// </summary>
    protected override Task<bool> IsExistModelRelationshipAsync(
        int leftFieldId,
        int rightFieldId,
        int applicationId,
        CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(leftFieldId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(rightFieldId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);

        return _db.ModelRelationshipsRaw
            .AnyAsync(CreateExpressionCheckExistRelationship(leftFieldId, rightFieldId, applicationId), cToken);
    }

    /// <summary>
    /// Loads the tracked relationship, checks the new fields against the relationship's own
    /// application, rejects the None type, asks the data source handler to confirm the pairing, and
    /// then saves the new fields and type. The application id cannot be changed here.
    /// </summary>
    public override async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(
        int relationshipId,
        ModelRelationshipChangeParams changeParams,
        CancellationToken cToken = default)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(changeParams);

            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId);

            // The id has already been checked above, so a null here means no row has this id and
            // the result is NotFound rather than Error.
            ModelRelationshipRaw? relationship = await FindRelationshipAsync(relationshipId, cToken);
            if (relationship is null)
            {
                ModelRelationshipNotFoundException ex = new(relationshipId);
                return OperationResult.NotFound<ModelRelationship>(ex);
            }

            // Uses the stored ApplicationId, not a value from changeParams, so the new fields are
            // always validated against the application the relationship already belongs to.
            IOperationResult result = await ValidateAsync(changeParams.NewLeftFieldId, changeParams.NewRightFieldId, relationship.ApplicationId, cToken);
            if (!result.IsSuccess)
                return new OperationResult<ModelRelationship>(result.Status, result.Exception);

            // Unlike creation, this passes relationshipId as well.
            result = await ValidateNoExistingRelationshipBetweenDataSetsAsync(
                changeParams.NewLeftFieldId,
                changeParams.NewRightFieldId,
                relationship.ApplicationId,
                relationshipId,
                cToken);

            if (!result.IsSuccess)
                return new OperationResult<ModelRelationship>(result.Status, result.Exception);

            // None is rejected before it is mapped to the stored type; this exception carries the
            // relationship id, while the creation path builds it without one.
            if (changeParams.NewType == ModelRelationshipType.None)
            {
                ModelRelationshipRawSetNoneTypeException typeException = new(relationshipId);
                return OperationResult.Error<ModelRelationship>(typeException);
            }

            ModelRelationshipRawType newRelationshipType = changeParams.NewType.MapToModelRelationshipRawType();

            bool isValidRelationship = await CheckValidRelationshipAsync(
                leftFieldId: changeParams.NewLeftFieldId,
                rightFieldId: changeParams.NewRightFieldId,
                relationshipType: newRelationshipType,
                cToken: cToken);

            if (!isValidRelationship)
            {
                ModelRelationshipValidationException validationException = new(changeParams.NewLeftFieldId, changeParams.NewRightFieldId);
                return OperationResult.Error<ModelRelationship>(validationException);
            }

            // Only these three properties change; Id and ApplicationId keep their stored values.
            relationship.LeftFieldId = changeParams.NewLeftFieldId;
            relationship.RightFieldId = changeParams.NewRightFieldId;
            relationship.ModelRelationshipType = newRelationshipType;

            // The entity is already tracked from FindAsync; Update marks it as modified so that
            // SaveChangesAsync writes the new values.
            _db.ModelRelationshipsRaw.Update(relationship);
            await _db.SaveChangesAsync(cToken);

            // After the save, Map needs LeftField and RightField; both fields were loaded with
            // tracking by CheckValidRelationshipAsync on this context, and Entity Framework links
            // them to the changed foreign keys.
            return OperationResult.Success(Map(relationship));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when changing model relationship raw by id {relationshipId}.", relationshipId);

            return OperationResult.Error<ModelRelationship>(ex);
        }
    }


    /// <summary>
    /// Loads each field with its dataset, the dataset's parameters, the data source and the data
    /// source's parameters, then asks the handler chosen by the left field's dataset whether the
    /// pair fits the given type. FirstAsync throws when a field id has no row, and the callers'
    /// catch blocks turn that into an error result.
    /// </summary>
    private async Task<bool> CheckValidRelationshipAsync(
        int leftFieldId,
        int rightFieldId,
        ModelRelationshipRawType relationshipType,
        CancellationToken cToken = default)
    {
        DataSetField leftField = await _db.DataSetFields
            .Include(field => field.DataSet)
            .ThenInclude(dataSet => dataSet.Parameters)
            .Include(field => field.DataSet.DataSource)
            .ThenInclude(dataSource => dataSource.Parameters)
            .FirstAsync(x => x.Id == leftFieldId, cToken);

        DataSetField rightField = await _db.DataSetFields
            .Include(field => field.DataSet)
            .ThenInclude(dataSet => dataSet.Parameters)
            .Include(field => field.DataSet.DataSource)
            .ThenInclude(dataSource => dataSource.Parameters)
            .FirstAsync(x => x.Id == rightFieldId, cToken);

        return await _dataHandlersService.GetDatabaseSourceHandler(leftField.DataSet)
            .CheckValidRelationshipAsync(
                leftField: leftField,
                rightField: rightField,
                relationshipType: relationshipType,
                cToken: cToken);
    }

    /// <summary>
    /// Rejects duplicates first, then runs the base validations, rejects None, asks the data source
    /// handler to confirm the pairing, and only then adds and saves the new row.
    /// </summary>
    public override async Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(
        ModelRelationshipCreationParams creationParams,
        CancellationToken cToken = default)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(creationParams);

            (int leftFieldId, int rightFieldId, int applicationId, ModelRelationshipType modelRelationshipType) = creationParams;

            // This runs before any other validation. Because it throws for non-positive ids, an id
            // of 0 reaches the catch block below and becomes an Error result, not a validation
            // failure.
            bool isExistModelRelationship = await IsExistModelRelationshipAsync(leftFieldId, rightFieldId, applicationId, cToken);
            if (isExistModelRelationship)
            {
                ModelRelationshipIsExistException ex = new(leftFieldId, rightFieldId, applicationId);
                return OperationResult.Error<ModelRelationship>(ex);
            }

            IOperationResult result = await ValidateAsync(leftFieldId, rightFieldId, applicationId, cToken);
            if (!result.IsSuccess)
                return new OperationResult<ModelRelationship>(result.Status, result.Exception);

            // No relationship id is passed here because there is no existing row to identify.
            result = await ValidateNoExistingRelationshipBetweenDataSetsAsync(leftFieldId, rightFieldId, applicationId, cToken: cToken);
            if (!result.IsSuccess)
                return new OperationResult<ModelRelationship>(result.Status, result.Exception);

            if (modelRelationshipType == ModelRelationshipType.None)
            {
                // Built without an id because no relationship exists yet.
                ModelRelationshipRawSetNoneTypeException typeException = new();
                return OperationResult.Error<ModelRelationship>(typeException);
            }

            ModelRelationshipRawType relationshipType = modelRelationshipType.MapToModelRelationshipRawType();

            bool isValidRelationship = await CheckValidRelationshipAsync(leftFieldId, rightFieldId, relationshipType, cToken);
            if (!isValidRelationship)
            {
                ModelRelationshipValidationException validationException = new(leftFieldId, rightFieldId);
                return OperationResult.Error<ModelRelationship>(validationException);
            }

            ModelRelationshipRaw modelRelationship = new()
            {
                LeftFieldId = leftFieldId,
                RightFieldId = rightFieldId,
                ApplicationId = applicationId,
                ModelRelationshipType = relationshipType
            };

            // When the entity is added, Entity Framework links LeftField and RightField to the
            // field entities that CheckValidRelationshipAsync loaded with tracking, which Map
            // needs on the return line.
            _db.ModelRelationshipsRaw.Add(modelRelationship);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(Map(modelRelationship));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when creating model relationship raw.");
            return OperationResult.Error<ModelRelationship>(ex);
        }
    }

    /// <summary>
    /// Returns every relationship of the application that the data source handler reports as
    /// invalid or that fails while being checked, or an empty list when the application has none.
    /// </summary>
    public override async Task<IOperationResult<IEnumerable<InvalidModelRelationship>>> FindInvalidAppModelRelationshipsAsync(
        int applicationId,
        CancellationToken cToken = default)
    {
        try
        {
            bool isExistApplication = await IsExistApplicationAsync(applicationId, cToken);
            if (!isExistApplication)
            {
                ApplicationNotFoundException notFoundException = new(applicationId);
                return OperationResult.NotFound<IEnumerable<InvalidModelRelationship>>(notFoundException);
            }

            ModelRelationshipRaw[] relationships = await GetRelationshipsForCheckingValidAsync(applicationId, cToken);
            // Returns early, before relationships[0] is read for the handler, so an application
            // with no relationships gives an empty success.
            if (relationships.Length == 0)
            {
                IEnumerable<InvalidModelRelationship> emptyResult = [];
                return OperationResult.Success(emptyResult);
            }

            // One handler, taken from the first relationship's left field dataset, checks every
            // relationship in the loop, including ones whose fields come from other datasets.
            IDatabaseSource dataSourceHandler = _dataHandlersService.GetDatabaseSourceHandler(relationships[0].LeftField.DataSet);
            // The capacity is the largest possible result: every relationship invalid.
            List<InvalidModelRelationship> invalidRelationships = new(relationships.Length);

            foreach (ModelRelationshipRaw relationship in relationships)
            {
                try
                {
                    bool isValid = await dataSourceHandler.CheckValidRelationshipAsync(
                        relationship.LeftField,
                        relationship.RightField,
                        relationship.ModelRelationshipType,
                        cToken);

                    if (!isValid)
                    {
                        invalidRelationships.Add(relationship.MapToInvalidModelRelationship());
                    }
                }
                catch (TokenMissingException)
                {
                    // A missing token is not counted against one relationship; it leaves the loop
                    // and reaches the outer catch, so the whole call returns an Error result.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure marks only this relationship as invalid, and the loop goes
                    // on. Example: with three relationships where the second times out and the
                    // others pass, the result holds just the second.
                    _logger.LogError(ex, "An error occurred while validating model relationship raw by id {relationshipId}.", relationship.Id);
                    invalidRelationships.Add(relationship.MapToInvalidModelRelationship());
                }
            }

            return OperationResult.Success(invalidRelationships);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while getting invalid model relationships raw by application id {applicationId}.", applicationId);
            return OperationResult.Error<IEnumerable<InvalidModelRelationship>>(ex);
        }
    }

    /// <summary>
    /// Loads the application's relationships without tracking, each with both fields and, for each
    /// field, its dataset and dataset parameters plus its data source and data source parameters,
    /// as the handlers' validity check needs.
    /// </summary>
    private Task<ModelRelationshipRaw[]> GetRelationshipsForCheckingValidAsync(int applicationId, CancellationToken cToken)
    {
        return FieldNavigationProperties(
                FieldNavigationProperties(_db.ModelRelationshipsRaw, x => x.LeftField),
                x => x.RightField)
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId)
            .ToArrayAsync(cToken);


        // Applies the Include twice for the same field because each ThenInclude chain follows one
        // path, one for the dataset's parameters and one for the data source's parameters. The
        // caller runs it once for LeftField and once for RightField.
        static IQueryable<ModelRelationshipRaw> FieldNavigationProperties(IQueryable<ModelRelationshipRaw> query, Expression<Func<ModelRelationshipRaw, DataSetField>> fieldNavigationProperty)
        {
            return query
                .Include(fieldNavigationProperty)
                .ThenInclude(field => field.DataSet)
                .ThenInclude(dataSet => dataSet.Parameters)
                .Include(fieldNavigationProperty)
                .ThenInclude(field => field.DataSet)
                .ThenInclude(dataSet => dataSet.DataSource)
                .ThenInclude(dataSource => dataSource.Parameters);
        }
    }

    /// <summary>
    /// Checks that the application exists, then loads its relationships with both fields but no
    /// datasets, since Map reads only the fields.
    /// </summary>
    public override async Task<IOperationResult<IEnumerable<ModelRelationship>>> GetAppModelRelationshipsAsync(
        int applicationId,
        CancellationToken cToken = default)
    {
        try
        {
            bool isExistApplication = await IsExistApplicationAsync(applicationId, cToken);
            if (!isExistApplication)
            {
                ApplicationNotFoundException ex = new(applicationId);
                return OperationResult.NotFound<IEnumerable<ModelRelationship>>(ex);
            }

            // Map is the last step of the query, so Entity Framework runs it on the client for
            // each loaded row; rows whose fields are missing make Map throw, which the catch turns
            // into an Error result.
            List<ModelRelationship> modelRelationships = await _db.ModelRelationshipsRaw
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => Map(x))
                .ToListAsync(cToken);

            return OperationResult.Success<IEnumerable<ModelRelationship>>(modelRelationships);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when getting model relationships raw by application id {applicationId}.", applicationId);
            return OperationResult.Error<IEnumerable<ModelRelationship>>(ex);
        }
    }

    /// <summary>
    /// The identifier check sits inside the try, so a zero or negative id comes back as an Error
    /// result rather than a thrown exception.
    /// </summary>
    public override async Task<IOperationResult<ModelRelationship>> GetModelRelationshipByIdAsync(
        int relationshipId,
        CancellationToken cToken = default)
    {
        try
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId);

            ModelRelationshipRaw? relationship = await _db.ModelRelationshipsRaw
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken);

            if (relationship is null)
            {
                ModelRelationshipNotFoundException ex = new(relationshipId);
                return OperationResult.NotFound<ModelRelationship>(ex);
            }

            return OperationResult.Success(Map(relationship));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when getting model relationship raw by id {relationshipId}.", relationshipId);
            return OperationResult.Error<ModelRelationship>(ex);
        }
    }

    /// <summary>
    /// FindRelationshipAsync rejects non-positive ids inside the try, so they become Error results;
    /// an unknown positive id gives NotFound.
    /// </summary>
    public override async Task<IOperationResult> RemoveModelRelationshipByIdAsync(
        int relationshipId,
        CancellationToken cToken = default)
    {
        try
        {
            ModelRelationshipRaw? relationship = await FindRelationshipAsync(relationshipId, cToken);
            if (relationship is null)
            {
                ModelRelationshipNotFoundException ex = new(relationshipId);
                return OperationResult.NotFound(ex);
            }

            // The entity found above is tracked, so Remove marks it for deletion without another
            // query.
            _db.ModelRelationshipsRaw.Remove(relationship);

            await _db.SaveChangesAsync(cToken);

            // Runs only after the delete has been saved, and it is not given the cancellation
            // token.
            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(relationship.ApplicationId);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when removing model relationship raw by id {relationshipId}.", relationshipId);
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Returns true when the application has no relationships. Otherwise it returns false when any
    /// relationship fails the handler's check or throws during it. Identifier and loading errors,
    /// and a missing token, reach the caller.
    /// </summary>
    public override async Task<bool> CheckIsAllRelationshipsValidAsync(int applicationId, CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);

        ModelRelationshipRaw[] relationships = await GetRelationshipsForCheckingValidAsync(applicationId, cToken);
        bool isAllRelationshipsValid = true;

        if (relationships.Length != 0)
        {
            // As in FindInvalidAppModelRelationshipsAsync, the first relationship's left field
            // dataset selects one handler for all of them.
            IDatabaseSource dataSourceHandler = _dataHandlersService.GetDatabaseSourceHandler(relationships[0].LeftField.DataSet);

            foreach (ModelRelationshipRaw relationship in relationships)
            {
                try
                {
                    bool isValid = await dataSourceHandler.CheckValidRelationshipAsync(
                        relationship.LeftField,
                        relationship.RightField,
                        relationship.ModelRelationshipType,
                        cToken);

                    if (!isValid)
                    {
                        isAllRelationshipsValid = false;
                        // A false result stops the loop at once, but an exception below only sets
                        // the flag and moves on. Example: if the first relationship throws and the
                        // second returns false, both are checked and the result is false.
                        break;
                    }
                }
                catch (TokenMissingException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An error occurred while validating model relationship raw by id {relationshipId}.", relationship.Id);
                    isAllRelationshipsValid = false;
                }
            }
        }

        return isAllRelationshipsValid;
    }

    #endregion
}
