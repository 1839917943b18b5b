/*
 * Manages relationships between two data set fields of an application, keeping each one either as
 * a shadow record tied to a shadow table description or as a preview record with no table.
 * Creation and change both validate the field pair, load each field with its data set and data
 * source, and reject data sets the default storable handler finds unfit. They then ask that
 * handler whether a shadow table can be built, and the answer decides which of the two tables
 * receives the record. A change can move a record between the tables while keeping its Id, so
 * every lookup by id searches shadows first and previews second. Whenever a shadow table
 * description is dropped, the database changes are saved before the handler deletes the physical
 * table, and a trace log records each table creation and deletion.
 */
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Models;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using System.Linq.Expressions;

namespace ZaldeTec.Services.AppModels;

/// <inheritdoc cref="ModelRelationshipsServiceBase"/>
public sealed class ModelRelationshipsShadowService : ModelRelationshipsServiceBase
{
    /// <summary>
    /// Receives error logs from each public method's catch block, and trace logs for shadow table
    /// creation and deletion.
    /// </summary>
    private readonly ILogger<ModelRelationshipsShadowService> _logger;
    /// <summary>
    /// Fetched once in the constructor; every data set check, shadow table feasibility check, table
    /// description creation and physical table deletion in this class goes through this same
    /// handler.
    /// </summary>
    private readonly IStorable _storable;
    /// <summary>
    /// Used only after a successful removal, to refresh the application's modification info.
    /// </summary>
    private readonly IApplicationModifiedInfoService _appModifiedInfoService;

    public ModelRelationshipsShadowService(ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService, ILogger<ModelRelationshipsShadowService> logger, IApplicationModifiedInfoService appModifiedInfoService) : base(dbContext, dataHandlersService)
    {
        _logger = logger;
        // Relies on the base constructor having stored dataHandlersService in _dataHandlersService
        // before this body runs.
        _storable = _dataHandlersService.GetDefaultStorableHandler();
        _appModifiedInfoService = appModifiedInfoService;
    }

    /// <summary>
    /// Converts either stored form into the returned model; it throws ArgumentNullException when
    /// the left or right field navigation is not set, so anything fed to it must have both fields
    /// available.
    /// </summary>
    private static ModelRelationship Map(ModelRelationshipBase source)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(source.LeftField);
        ArgumentNullException.ThrowIfNull(source.RightField);

        // Left and right fields are converted by the other Map overload; the record's Id and
        // ApplicationId are copied as they stand.
        return new ModelRelationship(source.Id, Map(source.LeftField), Map(source.RightField), source.ApplicationId, default);
    }

    protected override async Task<bool> IsExistModelRelationshipAsync(int leftFieldId, int rightFieldId, int applicationId, CancellationToken cToken = default)
    {
        // The predicate is built once and reused against both tables.
        var predicate = CreateExpressionCheckExistRelationship(leftFieldId, rightFieldId, applicationId);
        var isExist = await _db.ModelRelationshipsShadow.AnyAsync(predicate, cToken);
        // Previews are queried only when no shadow matches, so a pair present in either table
        // counts as existing.
        if (!isExist)
            isExist = await _db.ModelRelationshipsShadowPreview.AnyAsync(predicate, cToken);

        return isExist;
    }

    private bool IsValidDataSet(DataSet dataSet)
    {
        // The decision is left entirely to the storable handler; a false result makes callers
        // return a DatasetIsNotInDwhException error carrying the field's EtlTableId.
        return _storable.IsDataSetValidForCreationShadowRelationship(dataSet);
    }

    private void AddLogForCreatedShadowTable(ShadowTableInfo shadowTable, string reasonForCreated)
    {
        // Trace level only; each caller supplies the reason text.
        _logger.LogTrace("Created shadow table {table} in data base {database}, because {reason}.",
            shadowTable.TableName, shadowTable.DatabaseName, reasonForCreated);
    }

    private void AddLogForDeleteShadowTable(ShadowTableInfo shadowTable, string reasonForDeleted)
    {
        _logger.LogTrace("Deleted shadow table {table} in data base {database}, because {reason}.",
            shadowTable.TableName, shadowTable.DatabaseName, reasonForDeleted);
    }


    /// <inheritdoc cref="ModelRelationshipsServiceBase.ChangeModelRelationshipAsync"/>
    public override async Task<IOperationResult<ModelRelationship>>
        ChangeModelRelationshipAsync(int relationshipId, ModelRelationshipChangeParams changeParams, CancellationToken cToken = default)
    {
        // Check exist relationship by id
        // yes  -> Call overload
        // no -> Get preview by id
        //          not null -> Call overload
        //          else -> return NotFound

        try
        {
            // The throw is caught below and turned into an Error result, so callers never see the
            // exception itself.
            ArgumentNullException.ThrowIfNull(changeParams);

            // This is a tracked load that includes the shadow table description and both fields'
            // data sets, because the shadow overload may edit or remove this entity and its table
            // description.
            var shadow = await _db.ModelRelationshipsShadow
                .Include(x => x.ShadowTable)
                .Include(x => x.LeftField)
                .ThenInclude(x => x.DataSet)
                .Include(x => x.RightField)
                .ThenInclude(x => x.DataSet)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken);

            // A shadow wins when both tables hold a record with this id.
            if (shadow is not null)
            {
                return await ChangeModelRelationshipAsync(shadow, changeParams, cToken);
            }

            // Previews have no shadow table, so only the fields and their data sets are included.
            var preview = await _db.ModelRelationshipsShadowPreview
                .Include(x => x.LeftField)
                .ThenInclude(x => x.DataSet)
                .Include(x => x.RightField)
                .ThenInclude(x => x.DataSet)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken);

            if (preview is not null)
            {
                return await ChangeModelRelationshipAsync(preview, changeParams, cToken);
            }
            else
            {
                // Reached only when neither table holds the id.
                return OperationResult
                    .NotFound<ModelRelationship>(new ModelRelationshipNotFoundException(relationshipId));
            }
        }
        catch (Exception ex)
        {
            // This also catches exceptions escaping either private overload, since those have no
            // handler of their own.
            _logger.LogError(ex, "An error occurred when changing model relationship shadow by id {relationshipId}.",
                relationshipId);
            // Any exception becomes an Error status here, argument errors included.
            return OperationResult.Error<ModelRelationship>(ex);
        }
    }

    /// <summary>
    /// Changes a relationship that currently has a shadow table. Depending on the storable handler,
    /// it either rebuilds the table for the new fields or demotes the record to a preview. In both
    /// cases it removes the old table description and then the physical table.
    /// </summary>
    private async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(ModelRelationshipShadow relationshipShadow,
                                    ModelRelationshipChangeParams changeParams,
                                    CancellationToken cToken = default)
    {
        // Old                      New
        // Left      |  Right      Left     |     Right
        // 1 (DS: 1) |  2 (DS: 1) [3 (DS: 2) | 4 (DS: 3)] - DataSets IDs

        // Validate incoming data when ADDING (not changing)
        // If LeftField and RightField not changed - returns success response
        if (relationshipShadow.LeftFieldId == changeParams.NewLeftFieldId
            && relationshipShadow.RightFieldId == changeParams.NewRightFieldId
            || relationshipShadow.LeftFieldId == changeParams.NewRightFieldId
            && relationshipShadow.RightFieldId == changeParams.NewLeftFieldId)
            return OperationResult.Success(Map(relationshipShadow));

        // Validation runs for the new pair within the relationship's own application. The
        // swapped-order check above means that old left 5 and right 7 with new left 7 and right 5
        // returns success before this point, without touching anything.
        var validationResult = await ValidateAsync(changeParams.NewLeftFieldId, changeParams.NewRightFieldId, relationshipShadow.ApplicationId, cToken);
        // A failed validation keeps its status and exception but carries no value.
        if (!validationResult.IsSuccess)
            return new OperationResult<ModelRelationship>(validationResult.Status, validationResult.Exception, default);

        // New data sets can be newly to add data sets
        var leftDataSetField = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
            .ThenInclude(x => x.DataSource)
            .FirstAsync(x => x.Id == changeParams.NewLeftFieldId, cToken);

        // FirstAsync throws when the id is missing, and the public caller's catch turns that into
        // an Error result.
        var rightDataSetField = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
            .ThenInclude(x => x.DataSource)
            .FirstAsync(x => x.Id == changeParams.NewRightFieldId, cToken);

        // Each side is checked separately, left before right, so the error names the EtlTableId of
        // the first failing field.
        if (!IsValidDataSet(leftDataSetField.DataSet))
            return OperationResult.Error<ModelRelationship>(
                new DatasetIsNotInDwhException(leftDataSetField.EtlTableId));
        if (!IsValidDataSet(rightDataSetField.DataSet))
            return OperationResult.Error<ModelRelationship>(
                new DatasetIsNotInDwhException(rightDataSetField.EtlTableId));

        // Check that new relationship table doesn't exist
        var oldTable = relationshipShadow.ShadowTable;
        // The old description captured just above is kept aside because both branches delete it
        // only after the record has been changed.
        var isCreateShadowTable =
            await _storable.CheckPossibilityCreationRelationshipShadowTableAsync(leftDataSetField, rightDataSetField, cToken);

        // Create new table and remove old table
        if (isCreateShadowTable)
        {
            // The existing entity is edited in place, so its Id and ApplicationId stay the same.
            relationshipShadow.LeftFieldId = changeParams.NewLeftFieldId;
            relationshipShadow.RightFieldId = changeParams.NewRightFieldId;
            // A new description built for the new field pair replaces the old one on the entity.
            relationshipShadow.ShadowTable = await _storable
                .CreateModelRelationshipShadowTableInfoAsync(leftDataSetField, rightDataSetField, relationshipShadow.ApplicationId, cToken);
            AddLogForCreatedShadowTable(relationshipShadow.ShadowTable, $"changing shadow relationship with id {relationshipShadow.Id}");

            _db.Update(relationshipShadow);
            var newRelationship = relationshipShadow;
            // Removal of the old description is committed together with the update by the single
            // save below.
            _db.ShadowTablesInfo.Remove(oldTable);
            await _db.SaveChangesAsync(cToken);
            // Physical deletion happens only after the save succeeds; if it throws, the saved
            // changes remain and the caller gets an Error result.
            await _storable.DeleteShadowTableAsync(oldTable, cToken: cToken);
            AddLogForDeleteShadowTable(oldTable, $"changed shadow relationship with id {relationshipShadow.Id}");

            // newRelationship is the same tracked instance as relationshipShadow.
            return OperationResult.Success(Map(newRelationship));
        }
        else // Remove only shadow table, fields exist in preview
        {
            // The record is demoted to a preview because no shadow table can be built for the new
            // fields.
            _db.ModelRelationshipsShadow.Remove(relationshipShadow);

            // The preview reuses the shadow's Id, so the relationship keeps its identifier across
            // tables.
            var preview = new ModelRelationshipShadowPreview()
            {
                Id = relationshipShadow.Id,
                LeftFieldId = changeParams.NewLeftFieldId,
                RightFieldId = changeParams.NewRightFieldId,
                ApplicationId = relationshipShadow.ApplicationId
            };
            _db.ModelRelationshipsShadowPreview.Add(preview);
            var newRelationship = preview;

            // The old description goes in the same save as the shadow removal and preview insert,
            // and its physical table is dropped only afterwards.
            _db.ShadowTablesInfo.Remove(oldTable);            
            await _db.SaveChangesAsync(cToken);
            await _storable.DeleteShadowTableAsync(oldTable, cToken: cToken);
            AddLogForDeleteShadowTable(oldTable, $"changed shadow relationship with id {relationshipShadow.Id}");

            // Returns the new preview, not the removed shadow.
            return OperationResult.Success(Map(newRelationship));
        }
    }

    /// <summary>
    /// Changes a relationship stored as a preview. It either promotes the record to a shadow with a
    /// new shadow table, or keeps it as a preview with new field ids.
    /// </summary>
    private async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(ModelRelationshipShadowPreview relationshipPreview,
                                    ModelRelationshipChangeParams changeParams,
                                    CancellationToken cToken = default)
    {
        // Old                      New
        // Left      |  Right      Left     |     Right
        // 1 (DS: 1) |  2 (DS: 1) [3 (DS: 2) | 4 (DS: 3)] - DataSets IDs

        // Validate incoming data when ADDING (not changing)
        // If LeftField and RightField not changed - returns success response
        if (relationshipPreview.LeftFieldId == changeParams.NewLeftFieldId
            && relationshipPreview.RightFieldId == changeParams.NewRightFieldId)
            return OperationResult.Success(Map(relationshipPreview));

        // Unlike the shadow overload, the unchanged check above only compares the same order, so
        // swapping left and right reaches this validation.
        var validationResult = await ValidateAsync(changeParams.NewLeftFieldId, changeParams.NewRightFieldId, relationshipPreview.ApplicationId, cToken);
        if (!validationResult.IsSuccess)
            return new OperationResult<ModelRelationship>(validationResult.Status, validationResult.Exception, default);

        // New data sets can be newly to add data sets
        var leftDataSetField = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
            .ThenInclude(x => x.DataSource)
            .FirstAsync(x => x.Id == changeParams.NewLeftFieldId, cToken);

        var rightDataSetField = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
            .ThenInclude(x => x.DataSource)
            .FirstAsync(x => x.Id == changeParams.NewRightFieldId, cToken);

        // Same per-side data set check as in the shadow overload, left first.
        if (!IsValidDataSet(leftDataSetField.DataSet))
            return OperationResult.Error<ModelRelationship>(
                new DatasetIsNotInDwhException(leftDataSetField.EtlTableId));
        if (!IsValidDataSet(rightDataSetField.DataSet))
            return OperationResult.Error<ModelRelationship>(
                new DatasetIsNotInDwhException(rightDataSetField.EtlTableId));

        // The handler's answer decides whether the preview is promoted.
        var isCreateShadowTable =
            await _storable.CheckPossibilityCreationRelationshipShadowTableAsync(leftDataSetField, rightDataSetField, cToken);

        if (isCreateShadowTable)
        {
            // This removal and the add below are committed in one save.
            _db.ModelRelationshipsShadowPreview.Remove(relationshipPreview);

            // The new shadow takes the preview's Id, so a later lookup by that id finds it in the
            // shadow table.
            var shadow = new ModelRelationshipShadow()
            {
                Id = relationshipPreview.Id,
                LeftFieldId = changeParams.NewLeftFieldId,
                RightFieldId = changeParams.NewRightFieldId,
                ApplicationId = relationshipPreview.ApplicationId
            };

            // No physical table is deleted on this path, since a preview has none.
            shadow.ShadowTable = await _storable
                .CreateModelRelationshipShadowTableInfoAsync(leftDataSetField, rightDataSetField, relationshipPreview.ApplicationId, cToken);
            AddLogForCreatedShadowTable(shadow.ShadowTable, $"changing preview relationship with id {shadow.Id}");

            _db.ModelRelationshipsShadow.Add(shadow);
            var result = shadow;
            // One save commits the preview removal and the shadow insert together.
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(Map(result));
        }
        else
        {
            // Change preview model relationship           
            relationshipPreview.LeftFieldId = changeParams.NewLeftFieldId;
            // A shadow table is still not possible, so the preview is only edited in place.
            relationshipPreview.RightFieldId = changeParams.NewRightFieldId;

            _db.ModelRelationshipsShadowPreview.Update(relationshipPreview);
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success(Map(relationshipPreview));
        }
    }

    /// <inheritdoc/>
    public override async Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(ModelRelationshipCreationParams creationParams, CancellationToken cToken = default)
    {
        // If CreateShadowTable is false -> Create preview
        // If CreateShadowTable is true -> Create shadow [+shadow table] and return dto

        try
        {
            // Deconstructs the parameters. A null argument throws here, and the catch below
            // converts it into an Error result.
            var (leftFieldId, rightFieldId, applicationId, type) = creationParams
                ?? throw new ArgumentNullException(nameof(creationParams));

            // Check exist current model relationship
            if (await IsExistModelRelationshipAsync(leftFieldId, rightFieldId, applicationId, cToken))
                return OperationResult.Error<ModelRelationship>(new ModelRelationshipIsExistException(leftFieldId,
                                                                                        rightFieldId, applicationId));

            // Common validate
            var validationResult = await ValidateAsync(leftFieldId, rightFieldId, applicationId, cToken);
            // Validation runs only after the duplicate check above, so a pair already stored in
            // either table reports ModelRelationshipIsExistException first.
            if (!validationResult.IsSuccess)
                return new OperationResult<ModelRelationship>(validationResult.Status, validationResult.Exception, default);

            // Wrapper to DatabaseContext
            var leftDataSetField = await _db.DataSetFields
                .Include(x => x.DataSet)
                .ThenInclude(x => x.DataSource)
                .FirstAsync(x => x.Id == leftFieldId, cToken);

            // Unlike in the change overloads, both fields are loaded here with tracking.
            var rightDataSetField = await _db.DataSetFields
                .Include(x => x.DataSet)
                .ThenInclude(x => x.DataSource)
                .FirstAsync(x => x.Id == rightFieldId, cToken);

            // An invalid data set stops creation before any shadow table description is made.
            if (!IsValidDataSet(leftDataSetField.DataSet))
                return OperationResult.Error<ModelRelationship>(
                    new DatasetIsNotInDwhException(leftDataSetField.EtlTableId));
            if (!IsValidDataSet(rightDataSetField.DataSet))
                return OperationResult.Error<ModelRelationship>(
                    new DatasetIsNotInDwhException(rightDataSetField.EtlTableId));

            // Holds either stored form; both are added through the same context call below.
            ModelRelationshipBase newModelRelationship;

            // Check exist shadow table with current data set fields IDs
            var isCreateShadowTable = 
                await _storable.CheckPossibilityCreationRelationshipShadowTableAsync(leftDataSetField, rightDataSetField, cToken);

            // When the handler returns false for a pair, the relationship is stored as a preview
            // and later appears among the application's invalid relationships.
            if (isCreateShadowTable)
            {
                // The description is built before the record is saved and is attached through the
                // ShadowTable navigation.
                var shadowTableInfo = await _storable.CreateModelRelationshipShadowTableInfoAsync(leftDataSetField, rightDataSetField, applicationId, cToken);
                AddLogForCreatedShadowTable(shadowTableInfo, $"creating shadow relationship " +
                    $"(left field id: {leftFieldId}, right field id: {rightFieldId}, application id: {applicationId})");

                newModelRelationship = new ModelRelationshipShadow()
                {
                    LeftFieldId = leftFieldId,
                    RightFieldId = rightFieldId,
                    ApplicationId = applicationId,
                    ShadowTable = shadowTableInfo
                };
            }
            else
            {
                newModelRelationship = new ModelRelationshipShadowPreview()
                {
                    LeftFieldId = leftFieldId,
                    RightFieldId = rightFieldId,
                    ApplicationId = applicationId
                };
            }

            // The generic Add routes the record to whichever table matches its runtime type.
            _db.Add(newModelRelationship);
            await _db.SaveChangesAsync(cToken);

            // Mapped after the save, so the returned model carries the stored Id.
            return OperationResult.Success(Map(newModelRelationship));
        }       
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when creating model relationship shadow.");            
            return OperationResult.Error<ModelRelationship>(ex);
        }
    }

    /// <inheritdoc/>
    public override async Task<IOperationResult<IEnumerable<InvalidModelRelationship>>> FindInvalidAppModelRelationshipsAsync(int applicationId, CancellationToken cToken = default)
    {
        try
        {
            // An unknown application yields NotFound instead of an empty list.
            var isExistApp = await IsExistApplicationAsync(applicationId, cToken);
            if (!isExistApp)
                return OperationResult.NotFound<IEnumerable<InvalidModelRelationship>>(new ApplicationNotFoundException(applicationId), default);

            // Every preview of the application is reported as invalid, and shadows are never
            // included.
            var result = await _db.ModelRelationshipsShadowPreview
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => x.MapToInvalidModelRelationship())
                .ToListAsync(cToken);

            // An existing application with no previews gives a successful empty list.
            return OperationResult.Success<IEnumerable<InvalidModelRelationship>>(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while getting invalid model relationships shadow by application id {applicationId}.", applicationId);
            return OperationResult.Error<IEnumerable<InvalidModelRelationship>>(ex);
        }
    }

    /// <inheritdoc/>
    public override async Task<IOperationResult<IEnumerable<ModelRelationship>>> GetAppModelRelationshipsAsync(int applicationId, CancellationToken cToken = default)
    {
        try
        {
            var isExistApp = await IsExistApplicationAsync(applicationId, cToken);
            if (!isExistApp)
                return OperationResult.NotFound<IEnumerable<ModelRelationship>>(new ApplicationNotFoundException(applicationId), default);

            // Previews and shadows are read separately without tracking, and both queries include
            // the fields that Map needs.
            var old = await _db.ModelRelationshipsShadowPreview
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => Map(x))
                .ToListAsync(cToken);
            var snapshot = await _db.ModelRelationshipsShadow
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => Map(x))
                .ToListAsync(cToken);
            // The result lists shadows first, then previews.
            snapshot.AddRange(old);
            return OperationResult.Success(snapshot);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when getting model relationships shadow by application id {applicationId}.", applicationId);
            return OperationResult.Error<IEnumerable<ModelRelationship>>(ex);
        }
    }

    /// <inheritdoc/>
    public override async Task<IOperationResult<ModelRelationship>> GetModelRelationshipByIdAsync(int relationshipId, CancellationToken cToken = default)
    {
        try
        {
            // Zero or negative ids throw here, and the catch turns that into Error rather than
            // NotFound. For example, id 0 gives Error, while id 99 with no record gives NotFound.
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId, IdentifierType.ModelRelationship,
                        nameof(relationshipId), nameof(GetModelRelationshipByIdAsync));

            ModelRelationshipBase? shadow = await _db.ModelRelationshipsShadow
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken);

            // Previews are queried only when no shadow has this id.
            shadow ??= await _db.ModelRelationshipsShadowPreview
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken);

            return shadow is null
                ? OperationResult.NotFound<ModelRelationship>(new ModelRelationshipNotFoundException(relationshipId), default)
                : OperationResult.Success(Map(shadow));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when getting model relationship shadow by id {relationshipId}.", relationshipId);
            return OperationResult.Error<ModelRelationship>(ex);
        }
    }

    /// <inheritdoc/>
    public override async Task<IOperationResult> RemoveModelRelationshipByIdAsync(int relationshipId, CancellationToken cToken = default)
    {
        try
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(relationshipId, IdentifierType.ModelRelationship,
                        nameof(relationshipId), nameof(RemoveModelRelationshipByIdAsync));

            // relationship ends up holding whichever record was found. shadowTable stays null for
            // a preview, which skips physical deletion below.
            ModelRelationshipBase? relationship = null;
            ShadowTableInfo? shadowTable = null;

            var shadow = await _db.ModelRelationshipsShadow
                .Include(x => x.ShadowTable)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken);

            // Remove all
            if (shadow is not null)
            {
                // Captured so the physical table can be deleted after the save.
                shadowTable = shadow.ShadowTable;

                _db.ModelRelationshipsShadow.Remove(shadow);
                // The description is removed in the same save as the shadow.
                _db.ShadowTablesInfo.Remove(shadowTable);

                relationship = shadow;
            }
            else
            {
                // FindAsync looks among tracked entities before querying the database.
                var preview = await _db.ModelRelationshipsShadowPreview.FindAsync([relationshipId], cToken);

                if (preview is not null)
                    _db.ModelRelationshipsShadowPreview.Remove(preview);

                relationship = preview;
            }

            // Relationship has not been found exist
            if (relationship is null)
                return OperationResult.NotFound(new ModelRelationshipNotFoundException(relationshipId));


            // Save changes and delete shadow table of relationship
            await _db.SaveChangesAsync(cToken);
            // The save above commits the removals; the physical table is deleted only for a
            // shadow, and only once that save has succeeded.
            if (shadowTable is not null)
            {
                await _storable.DeleteShadowTableAsync(shadowTable, cToken: cToken);
                AddLogForDeleteShadowTable(shadowTable, $"removed shadow relationship " +
                    $"(left field id: {relationship.LeftFieldId}, right field id: {relationship.RightFieldId}, application id: {relationship.ApplicationId})");
            }

            // Reached only on the success path, using the removed record's application id.
            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(relationship.ApplicationId);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            // Errors from deleting the physical table also land here, after the database changes
            // have already been saved.
            _logger.LogError(ex, "An error occurred when removing model relationship shadow by id {relationshipId}.", relationshipId);
            return OperationResult.Error(ex);
        }
    }
}
