/*
 * Keeps an application's model relationships, each joining a left and a right data-set field, in
 * two EF Core tables. ModelRelationshipsShadow holds relationships that have a shadow table.
 * ModelRelationshipsShadowPreview holds those that could not get one, and these are the rows
 * reported as invalid. Create and change ask the default storable handler whether a shadow table
 * can be built for the chosen fields, and the answer decides which table the row lands in. A
 * change can move a row from one table to the other while keeping its Id. When a shadow row is
 * removed, or changed while it has a table, its old table record is deleted in the database first,
 * and only after SaveChangesAsync succeeds is the physical table dropped through the storable
 * handler.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ModelRelationship = ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationship;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Interfaces.ApplicationServices;

namespace ZaldeTec.Services.AppModels;

/// <summary>
/// Represents service for operations with shadow tables of appliction's model relationships.
/// </summary>
public sealed class ModelRelationshipsShadowService : ModelRelationshipsServiceBase
{
    private readonly ILogger<ModelRelationshipsShadowService> _logger;
    /// <summary>
    /// The storable handler does every data-warehouse check in this class: data-set validity,
    /// whether a shadow table can be built, and creating and deleting shadow tables.
    /// </summary>
    private readonly IStorable _storable;
    /// <summary>
    /// Used only by removal, to update the owning application's modified info after a successful
    /// delete.
    /// </summary>
    private readonly IApplicationModifiedInfoService _appModifiedInfoService;

    public ModelRelationshipsShadowService(ZaldeTecDatabaseContext dbContext,
                                           IDataHandlersService dataHandlersService,
                                           ILogger<ModelRelationshipsShadowService> logger,
                                           IApplicationModifiedInfoService appModifiedInfoService)
        : base(dbContext, dataHandlersService)
    {
        _logger = logger;
        _appModifiedInfoService = appModifiedInfoService;
        // The handler is fetched once here and kept for the life of the service, so every call on
        // this instance uses the same default handler.
        _storable = _dataHandlersService.GetDefaultStorableHandler();
    }

    /// <inheritdoc />
    public override async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(
        int relationshipId, ModelRelationshipChangeParams changeParams, CancellationToken cToken = default)
    {
        // Any exception in the lookups or in the private overloads, including the null check below
        // and failures while dropping a table, is logged and returned as an Error result rather
        // than thrown.
        try
        {
            ArgumentNullException.ThrowIfNull(changeParams);

            // The shadow table is searched first, so an id found there is never looked up among
            // previews. ShadowTable is included because the change path removes that record. The
            // fields are included because Map rejects a relationship whose fields are not loaded.
            var relationship = await _db.ModelRelationshipsShadow
                .Include(x => x.ShadowTable)
                .Include(x => x.LeftField)
                    .ThenInclude(x => x.DataSet)
                .Include(x => x.RightField)
                    .ThenInclude(x => x.DataSet)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken).ConfigureAwait(false);

            if (relationship is not null)
            {
                return await ChangeModelRelationshipAsync(relationship, changeParams, cToken).ConfigureAwait(false);
            }

            // This is reached only when no shadow row has the id. Preview rows have no shadow
            // table, so only the fields and their data sets are loaded.
            var relationshipPreview = await _db.ModelRelationshipsShadowPreview
                .Include(x => x.LeftField)
                    .ThenInclude(x => x.DataSet)
                .Include(x => x.RightField)
                    .ThenInclude(x => x.DataSet)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken).ConfigureAwait(false);

            if (relationshipPreview is not null)
            {
                return await ChangeModelRelationshipAsync(relationshipPreview, changeParams, cToken).ConfigureAwait(false);
            }

            // An id that is in neither table gives NotFound, not Error.
            return OperationResult
                .NotFound<ModelRelationship>(new ModelRelationshipNotFoundException(relationshipId));
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "An error occurred when changing model relationship shadow by id {relationshipId}.",
                relationshipId);

            return OperationResult.Error<ModelRelationship>(ex);
        }
    }

    /// <summary>
    /// Changes a relationship that currently has a shadow table. If a table can be built for the
    /// new fields, the row keeps its place and gets a new table record. Otherwise it is replaced by
    /// a preview row with the same Id. In both cases the old table record is removed, and the
    /// physical table is dropped after saving.
    /// </summary>
    private async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(
        ModelRelationshipShadow relationshipShadow, ModelRelationshipChangeParams changeParams, CancellationToken cToken = default)
    {
        // Either orientation counts as unchanged. For example, a row with Left=5 and Right=9,
        // given NewLeft=9 and NewRight=5, returns success with nothing validated or saved.
        if ((relationshipShadow.LeftFieldId == changeParams.NewLeftFieldId
              && relationshipShadow.RightFieldId == changeParams.NewRightFieldId)
            || (relationshipShadow.LeftFieldId == changeParams.NewRightFieldId
                && relationshipShadow.RightFieldId == changeParams.NewLeftFieldId))
        {
            return OperationResult.Success(Map(relationshipShadow));
        }

        // Validation runs against the relationship's own ApplicationId, so the caller cannot move
        // it to another application.
        var validationResult = await ValidateAsync(changeParams.NewLeftFieldId,
                                                   changeParams.NewRightFieldId,
                                                   relationshipShadow.ApplicationId,
                                                   cToken).ConfigureAwait(false);

        if (!validationResult.IsSuccess)
        {
            return new OperationResult<ModelRelationship>(validationResult.Status,
                                                          validationResult.Exception);
        }

        // Passes this relationship's own Id, where creation passes null.
        var existingModelRelationshipValidationResult =
            await ValidateNoExistingRelationshipBetweenDataSetsAsync(changeParams.NewLeftFieldId,
                                                                     changeParams.NewRightFieldId,
                                                                     relationshipShadow.ApplicationId,
                                                                     relationshipShadow.Id,
                                                                     cToken)
            .ConfigureAwait(false);

        if (!existingModelRelationshipValidationResult.IsSuccess)
        {
            return new OperationResult<ModelRelationship>(existingModelRelationshipValidationResult.Status,
                                                          existingModelRelationshipValidationResult.Exception);
        }

        // FirstAsync throws if the field is missing, and the outer catch turns that into an Error
        // result. The data source is included so the storable checks that follow receive the
        // field's full data set.
        var newLeftField = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
                .ThenInclude(x => x.DataSource)
            .FirstAsync(x => x.Id == changeParams.NewLeftFieldId, cToken)
            .ConfigureAwait(false);

        var newRightField = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
                .ThenInclude(x => x.DataSource)
            .FirstAsync(x => x.Id == changeParams.NewRightFieldId, cToken)
            .ConfigureAwait(false);

        // The left field is checked first, so if both data sets fail, the error names only the
        // left field's EtlTableId.
        if (!IsValidDataSet(newLeftField.DataSet))
        {
            return OperationResult.Error<ModelRelationship>(new DatasetIsNotInDwhException(newLeftField.EtlTableId));
        }
        if (!IsValidDataSet(newRightField.DataSet))
        {
            return OperationResult.Error<ModelRelationship>(new DatasetIsNotInDwhException(newRightField.EtlTableId));
        }

        // The old table record is captured before any reassignment, because the shadow branch
        // overwrites ShadowTable and both branches must delete the old record.
        var oldShadowTable = relationshipShadow.ShadowTable;

        // This answer alone chooses the branch: true keeps the row as a shadow relationship, false
        // demotes it to a preview.
        var canCreateShadowTable = await _storable.CheckPossibilityCreationRelationshipShadowTableAsync(
            newLeftField, newRightField, cToken).ConfigureAwait(false);

        ModelRelationshipBase changedRelationship;

        if (canCreateShadowTable)
        {
            // The field ids are assigned before the new table info is created, so the row and its
            // new table describe the same pair.
            relationshipShadow.LeftFieldId = changeParams.NewLeftFieldId;
            relationshipShadow.RightFieldId = changeParams.NewRightFieldId;

            relationshipShadow.ShadowTable = await _storable.CreateModelRelationshipShadowTableInfoAsync(
                newLeftField, newRightField, relationshipShadow.ApplicationId, cToken).ConfigureAwait(false);

            AddLogForCreatedShadowTable(
                relationshipShadow.ShadowTable,
                $"changing shadow relationship with id {relationshipShadow.Id}");

            // The row is already tracked from the query, so Update marks it modified and the new
            // ShadowTable is saved with it.
            _db.Update(relationshipShadow);
            changedRelationship = relationshipShadow;
        }
        else
        {
            // A preview with the same Id takes the shadow row's place. Both changes go in the same
            // SaveChangesAsync, so callers keep the relationship's id.
            _db.ModelRelationshipsShadow.Remove(relationshipShadow);

            var newRelationshipPreview = new ModelRelationshipShadowPreview()
            {
                Id = relationshipShadow.Id,
                LeftFieldId = changeParams.NewLeftFieldId,
                RightFieldId = changeParams.NewRightFieldId,
                ApplicationId = relationshipShadow.ApplicationId
            };
            _db.ModelRelationshipsShadowPreview.Add(newRelationshipPreview);
            changedRelationship = newRelationshipPreview;
        }

        // The old record is removed in both branches, and removal and the new state are committed
        // together.
        _db.ShadowTablesInfo.Remove(oldShadowTable);
        await _db.SaveChangesAsync(cToken).ConfigureAwait(false);

        // The physical table is dropped only after the save succeeds, so a failed save leaves the
        // old table and its record in place. If this drop throws, the database change is already
        // committed, and the caller still receives an Error result.
        await _storable
            .DeleteShadowTableAsync(oldShadowTable, needDeleteEmptyDatabaseSchema: true, cToken)
            .ConfigureAwait(false);

        AddLogForDeleteShadowTable(
            oldShadowTable,
            $"changed shadow relationship with id {relationshipShadow.Id}");

        // Map needs LeftField and RightField. The shadow branch has them from the tracked query.
        // The preview branch sets only the field ids, so its fields are filled only through EF
        // Core fix-up from the tracked entities.
        return OperationResult.Success(Map(changedRelationship));
    }

    /// <summary>
    /// Changes a relationship that is stored as a preview. If a shadow table can now be built, the
    /// preview is promoted to a shadow row with the same Id. Otherwise the preview keeps its place
    /// with the new field ids. No shadow table is deleted here, because a preview never has one.
    /// </summary>
    private async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(
        ModelRelationshipShadowPreview relationshipPreview, ModelRelationshipChangeParams changeParams, CancellationToken cToken = default)
    {
        // Only the exact order counts as unchanged here. Left=5 and Right=9 given as 9 and 5 goes
        // on to validation and may be saved swapped.
        if (relationshipPreview.LeftFieldId == changeParams.NewLeftFieldId
            && relationshipPreview.RightFieldId == changeParams.NewRightFieldId)
        {
            return OperationResult.Success(Map(relationshipPreview));
        }

        // The same validation sequence as the shadow overload, using the preview's ApplicationId
        // and, below, its own Id.
        var validationResult = await ValidateAsync(changeParams.NewLeftFieldId,
                                                   changeParams.NewRightFieldId,
                                                   relationshipPreview.ApplicationId,
                                                   cToken).ConfigureAwait(false);

        if (!validationResult.IsSuccess)
        {
            return new OperationResult<ModelRelationship>(validationResult.Status,
                                                          validationResult.Exception);
        }

        var existingModelRelationshipValidationResult =
            await ValidateNoExistingRelationshipBetweenDataSetsAsync(changeParams.NewLeftFieldId,
                                                                     changeParams.NewRightFieldId,
                                                                     relationshipPreview.ApplicationId,
                                                                     relationshipPreview.Id,
                                                                     cToken)
            .ConfigureAwait(false);

        if (!existingModelRelationshipValidationResult.IsSuccess)
        {
            return new OperationResult<ModelRelationship>(existingModelRelationshipValidationResult.Status,
                                                          existingModelRelationshipValidationResult.Exception);
        }

        var newLeftField = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
                .ThenInclude(x => x.DataSource)
            .FirstAsync(x => x.Id == changeParams.NewLeftFieldId, cToken)
            .ConfigureAwait(false);

        var newRightField = await _db.DataSetFields
            .AsNoTracking()
            .Include(x => x.DataSet)
                .ThenInclude(x => x.DataSource)
            .FirstAsync(x => x.Id == changeParams.NewRightFieldId, cToken)
            .ConfigureAwait(false);

        if (!IsValidDataSet(newLeftField.DataSet))
        {
            return OperationResult.Error<ModelRelationship>(new DatasetIsNotInDwhException(newLeftField.EtlTableId));
        }
        if (!IsValidDataSet(newRightField.DataSet))
        {
            return OperationResult.Error<ModelRelationship>(new DatasetIsNotInDwhException(newRightField.EtlTableId));
        }

        // Despite the name, this holds the same possibility check as in the shadow overload: true
        // promotes the preview to a shadow row.
        var completedMigration = await _storable.CheckPossibilityCreationRelationshipShadowTableAsync(
            newLeftField, newRightField, cToken).ConfigureAwait(false);

        ModelRelationshipBase changedRelationship;

        if (completedMigration)
        {
            // The preview removal and the addition of the shadow row with the same Id are
            // committed by one SaveChangesAsync below.
            _db.ModelRelationshipsShadowPreview.Remove(relationshipPreview);

            var modelRelationship = new ModelRelationshipShadow
            {
                Id = relationshipPreview.Id,
                LeftFieldId = changeParams.NewLeftFieldId,
                RightFieldId = changeParams.NewRightFieldId,
                ApplicationId = relationshipPreview.ApplicationId
            };

            // Table info is built for the new fields and attached before the row is added, so the
            // saved row always has its ShadowTable.
            modelRelationship.ShadowTable = await _storable
                .CreateModelRelationshipShadowTableInfoAsync(newLeftField,
                                                             newRightField,
                                                             relationshipPreview.ApplicationId,
                                                             cToken)
                .ConfigureAwait(false);

            AddLogForCreatedShadowTable(
                modelRelationship.ShadowTable,
                $"changing preview relationship with id {modelRelationship.Id}");

            _db.ModelRelationshipsShadow.Add(modelRelationship);
            changedRelationship = modelRelationship;
        }
        else
        {
            // Still not possible: the preview keeps its Id and only its field ids change, so it
            // remains among the invalid relationships.
            relationshipPreview.LeftFieldId = changeParams.NewLeftFieldId;
            relationshipPreview.RightFieldId = changeParams.NewRightFieldId;

            _db.ModelRelationshipsShadowPreview.Update(relationshipPreview);
            changedRelationship = relationshipPreview;
        }

        // The only database write in this overload, covering whichever branch ran.
        await _db.SaveChangesAsync(cToken).ConfigureAwait(false);

        return OperationResult.Success(Map(changedRelationship));
    }

    /// <inheritdoc />
    public override async Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(
        ModelRelationshipCreationParams creationParams, CancellationToken cToken = default)
    {
        // Exceptions, including an ArgumentNullException for null params and FirstAsync failures
        // for missing fields, are logged and returned as Error.
        try
        {
            ArgumentNullException.ThrowIfNull(creationParams);
            // The fourth value of the deconstructed params is not used here.
            var (leftFieldId, rightFieldId, applicationId, _) = creationParams;

            // A duplicate in either table gives an Error carrying
            // ModelRelationshipIsExistException, not a Conflict or NotFound status.
            var isExistRelationship = await IsExistModelRelationshipAsync(leftFieldId,
                                                                          rightFieldId,
                                                                          applicationId,
                                                                          cToken)
                .ConfigureAwait(false);

            if (isExistRelationship)
            {
                return OperationResult.Error<ModelRelationship>(new ModelRelationshipIsExistException(leftFieldId,
                                                                                   rightFieldId,
                                                                                   applicationId));
            }

            var validationResult = await ValidateAsync(leftFieldId, rightFieldId, applicationId, cToken)
                                        .ConfigureAwait(false);

            if (!validationResult.IsSuccess)
            {
                return new OperationResult<ModelRelationship>(validationResult.Status,
                                                              validationResult.Exception);
            }

            // Passing null means no existing relationship is excluded from the data-set check,
            // since the new row has no id yet.
            var existingModelRelationshipValidationResult =
                await ValidateNoExistingRelationshipBetweenDataSetsAsync(leftFieldId,
                                                                         rightFieldId,
                                                                         applicationId,
                                                                         null,
                                                                         cToken)
                .ConfigureAwait(false);

            if (!existingModelRelationshipValidationResult.IsSuccess)
            {
                return new OperationResult<ModelRelationship>(existingModelRelationshipValidationResult.Status,
                                                              existingModelRelationshipValidationResult.Exception);
            }

            // Unlike the change path, these fields are loaded tracked, so EF Core fix-up can fill
            // the new row's LeftField and RightField that Map needs on return.
            var leftField = await _db.DataSetFields
                .Include(x => x.DataSet)
                    .ThenInclude(x => x.DataSource)
                .FirstAsync(x => x.Id == leftFieldId, cToken)
                .ConfigureAwait(false);

            var rightField = await _db.DataSetFields
                .Include(x => x.DataSet)
                    .ThenInclude(x => x.DataSource)
                .FirstAsync(x => x.Id == rightFieldId, cToken)
                .ConfigureAwait(false);

            if (!IsValidDataSet(leftField.DataSet))
            {
                return OperationResult.Error<ModelRelationship>(new DatasetIsNotInDwhException(leftField.EtlTableId));
            }
            if (!IsValidDataSet(rightField.DataSet))
            {
                return OperationResult.Error<ModelRelationship>(new DatasetIsNotInDwhException(rightField.EtlTableId));
            }

            // As in change, the storable handler decides whether the relationship is stored as a
            // shadow row or as a preview.
            var canCreateShadowTable = await _storable
                .CheckPossibilityCreationRelationshipShadowTableAsync(leftField,
                                                                      rightField,
                                                                      cToken)
                .ConfigureAwait(false);

            ModelRelationshipBase relationship;

            if (canCreateShadowTable)
            {
                // Table info is obtained before anything is saved. If SaveChangesAsync later
                // fails, this info is not kept in the database.
                var shadowTable = await _storable
                    .CreateModelRelationshipShadowTableInfoAsync(leftField,
                                                                 rightField,
                                                                 applicationId,
                                                                 cToken)
                    .ConfigureAwait(false);

                AddLogForCreatedShadowTable(
                    shadowTable,
                    $"creating shadow relationship " +
                    $"(left field id: {leftFieldId}, right field id: {rightFieldId}, application id: {applicationId})");

                relationship = new ModelRelationshipShadow
                {
                    LeftFieldId = leftFieldId,
                    RightFieldId = rightFieldId,
                    ApplicationId = applicationId,
                    ShadowTable = shadowTable
                };
            }
            else
            {
                // A preview gets no shadow table and is later reported by
                // FindInvalidAppModelRelationshipsAsync.
                relationship = new ModelRelationshipShadowPreview
                {
                    LeftFieldId = leftFieldId,
                    RightFieldId = rightFieldId,
                    ApplicationId = applicationId
                };
            }

            // DbContext.Add routes the entity to the set of its runtime type, so one call serves
            // both branches.
            _db.Add(relationship);
            await _db.SaveChangesAsync(cToken).ConfigureAwait(false);

            return OperationResult.Success(Map(relationship));
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "An error occurred when creating model relationship shadow.");

            return OperationResult.Error<ModelRelationship>(ex);
        }
    }

    /// <inheritdoc />
    public override async Task<IOperationResult<IEnumerable<InvalidModelRelationship>>>
        FindInvalidAppModelRelationshipsAsync(
        int applicationId, CancellationToken cToken = default)
    {
        try
        {
            // A missing application gives NotFound. An application with no preview rows gives
            // success with an empty list.
            var isExistApp = await IsExistApplicationAsync(applicationId, cToken).ConfigureAwait(false);

            if (!isExistApp)
            {
                return OperationResult.NotFound<IEnumerable<InvalidModelRelationship>>(
                    new ApplicationNotFoundException(applicationId));
            }

            // Only preview rows are listed, because a relationship without a shadow table is
            // exactly what this service treats as invalid.
            IEnumerable<InvalidModelRelationship> foundInvalidRelationships = await _db
                .ModelRelationshipsShadowPreview
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => ApplicationMapper.MapToInvalidModelRelationship(x))
                .ToListAsync(cToken).ConfigureAwait(false);

            return OperationResult.Success(foundInvalidRelationships);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "An error occurred while getting invalid model relationships " +
                "shadow by application id {applicationId}.",
                applicationId);

            return OperationResult.Error<IEnumerable<InvalidModelRelationship>>(ex);
        }
    }

    /// <inheritdoc />
    public override async Task<IOperationResult<IEnumerable<ModelRelationship>>>
        GetAppModelRelationshipsAsync(
        int applicationId, CancellationToken cToken = default)
    {
        try
        {
            var isExistApp = await IsExistApplicationAsync(applicationId, cToken).ConfigureAwait(false);

            if (!isExistApp)
            {
                return OperationResult.NotFound<IEnumerable<ModelRelationship>>(
                    new ApplicationNotFoundException(applicationId));
            }

            // Map rejects missing fields, so both queries include LeftField and RightField.
            var previewRelationships = await _db.ModelRelationshipsShadowPreview
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => Map(x))
                .ToListAsync(cToken).ConfigureAwait(false);

            var shadowRelationships = await _db.ModelRelationshipsShadow
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => Map(x))
                .ToListAsync(cToken).ConfigureAwait(false);

            // Shadow relationships come first in the returned list, followed by previews. Each
            // query keeps its own database order.
            shadowRelationships.AddRange(previewRelationships);

            return OperationResult.Success(shadowRelationships);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "An error occurred when getting model relationships shadow by application id {applicationId}.",
                applicationId);

            return OperationResult.Error<IEnumerable<ModelRelationship>>(ex);
        }
    }

    /// <inheritdoc />
    public override async Task<IOperationResult<ModelRelationship>>
        GetModelRelationshipByIdAsync(
        int relationshipId, CancellationToken cToken = default)
    {
        try
        {
            // The check runs inside the try, so a rejected id is logged and returned as an Error
            // result, not thrown.
            IdentifierArgumentCheckHelper
                .ThrowIfDefaultOrNegativeIdentifier(relationshipId, paramName: nameof(relationshipId));

            // Declared as the base type so that one variable can hold a match from either table,
            // shadow first.
            ModelRelationshipBase? relationship = await _db.ModelRelationshipsShadow
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken).ConfigureAwait(false);

            if (relationship is null)
            {
                relationship = await _db.ModelRelationshipsShadowPreview
                    .AsNoTracking()
                    .Include(x => x.LeftField)
                    .Include(x => x.RightField)
                    .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken).ConfigureAwait(false);
            }

            // Only an id missing from both tables gives NotFound.
            return relationship is null
                ? OperationResult.NotFound<ModelRelationship>(
                    new ModelRelationshipNotFoundException(relationshipId))
                : OperationResult.Success(Map(relationship));
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "An error occurred when getting model relationship shadow by id {relationshipId}.",
                relationshipId);

            return OperationResult.Error<ModelRelationship>(ex);
        }
    }

    /// <inheritdoc />
    public override async Task<IOperationResult>
        RemoveModelRelationshipByIdAsync(
        int relationshipId, CancellationToken cToken = default)
    {
        try
        {
            // As in the get method, a rejected id becomes an Error result through the catch below.
            IdentifierArgumentCheckHelper
                .ThrowIfDefaultOrNegativeIdentifier(relationshipId, paramName: nameof(relationshipId));

            // These hold what was found so the save, the table drop and the modified-info update
            // can run after the branch.
            ModelRelationshipBase? relationshipToRemove = null;
            ShadowTableInfo? shadowTableInfoToRemove = null;

            // ShadowTable is included so its record can be deleted with the row and the physical
            // table can be dropped later.
            var relationshipShadow = await _db.ModelRelationshipsShadow
                .Include(x => x.ShadowTable)
                .FirstOrDefaultAsync(x => x.Id == relationshipId, cToken).ConfigureAwait(false);

            if (relationshipShadow is not null)
            {
                // Set only on the shadow path. The table drop below runs only when this is set.
                shadowTableInfoToRemove = relationshipShadow.ShadowTable;

                _db.ModelRelationshipsShadow.Remove(relationshipShadow);
                _db.ShadowTablesInfo.Remove(shadowTableInfoToRemove);

                relationshipToRemove = relationshipShadow;
            }
            else
            {
                // FindAsync looks up the preview by primary key.
                var relationshipPreview = await _db.ModelRelationshipsShadowPreview
                    .FindAsync(new object[] { relationshipId }, cToken).ConfigureAwait(false);

                if (relationshipPreview is not null)
                {
                    _db.ModelRelationshipsShadowPreview.Remove(relationshipPreview);
                }

                // Null when neither table has the id, which leads to NotFound before anything is
                // saved.
                relationshipToRemove = relationshipPreview;
            }

            if (relationshipToRemove is null)
            {
                return OperationResult
                    .NotFound(new ModelRelationshipNotFoundException(relationshipId));
            }

            // The row and any table record are removed in one save. The physical table is dropped
            // only after this succeeds.
            await _db.SaveChangesAsync(cToken).ConfigureAwait(false);

            // Preview rows never have a shadow table, so this block runs only for a removed shadow
            // relationship.
            if (shadowTableInfoToRemove is not null)
            {
                await _storable
                    .DeleteShadowTableAsync(shadowTableInfoToRemove, needDeleteEmptyDatabaseSchema: true, cToken)
                    .ConfigureAwait(false);

                AddLogForDeleteShadowTable(
                    shadowTableInfoToRemove,
                    $"removed shadow relationship " +
                    $"(left field id: {relationshipToRemove.LeftFieldId}, " +
                    $"right field id: {relationshipToRemove.RightFieldId}, " +
                    $"application id: {relationshipToRemove.ApplicationId})");
            }

            // Runs after the delete is committed, for both shadow and preview removals. It is the
            // only call to this service in the class.
            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(relationshipToRemove.ApplicationId)
                .ConfigureAwait(false);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "An error occurred when removing model relationship shadow by id {relationshipId}.",
                relationshipId);

            return OperationResult.Error(ex);
        }
    }

    /// <inheritdoc />
    public override async Task<bool> CheckIsAllRelationshipsValidAsync(
        int applicationId, CancellationToken cToken = default)
    {
        // This check sits outside any try, so a rejected id throws to the caller instead of
        // becoming a result.
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, paramName: nameof(applicationId));

        // True when the application has no preview rows. An application with no relationships at
        // all therefore counts as fully valid.
        return !await _db.ModelRelationshipsShadowPreview
            .AnyAsync(x => x.ApplicationId == applicationId, cToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the DTO from either kind of relationship, using the field overload of Map for each
    /// side. It throws if a field is not loaded, so every query whose result reaches here loads
    /// LeftField and RightField. The relationship type is always ModelRelationshipType.None.
    /// </summary>
    private static ModelRelationship Map(ModelRelationshipBase source)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(source.LeftField);
        ArgumentNullException.ThrowIfNull(source.RightField);

        return new ModelRelationship(source.Id, Map(source.LeftField), Map(source.RightField), source.ApplicationId,
                                     ModelRelationshipType.None);
    }

    /// <summary>
    /// A relationship counts as existing if the expression matches a row in either table. The
    /// shadow table is queried first, and the preview table only if the shadow table has no match.
    /// </summary>
    protected override async Task<bool> IsExistModelRelationshipAsync(
        int leftFieldId, int rightFieldId, int applicationId, CancellationToken cToken = default)
    {
        var expr = CreateExpressionCheckExistRelationship(leftFieldId, rightFieldId, applicationId);

        var exist =
            await _db.ModelRelationshipsShadow.AnyAsync(expr, cToken).ConfigureAwait(false)
            || await _db.ModelRelationshipsShadowPreview.AnyAsync(expr, cToken).ConfigureAwait(false);

        return exist;
    }

    /// <summary>
    /// Delegates to the storable handler. Create and change call it for each field before asking
    /// whether a shadow table can be built.
    /// </summary>
    private bool IsValidDataSet(DataSet dataSet)
        => _storable.IsDataSetValidForCreationShadowRelationship(dataSet);

    /// <summary>
    /// Trace-level log for a shadow table created during create or change. The reason text
    /// completes the sentence after "because".
    /// </summary>
    private void AddLogForCreatedShadowTable(ShadowTableInfo shadowTable, string reasonForCreated)
    {
        _logger.LogTrace("Created shadow table {table} in data base {database}, because {reason}.",
                         shadowTable.TableName,
                         shadowTable.DatabaseName,
                         reasonForCreated);
    }

    /// <summary>
    /// Trace-level counterpart for a shadow table dropped after a committed change or removal.
    /// </summary>
    private void AddLogForDeleteShadowTable(ShadowTableInfo shadowTable, string reasonForDeleted)
    {
        _logger.LogTrace("Deleted shadow table {table} in data base {database}, because {reason}.",
                         shadowTable.TableName,
                         shadowTable.DatabaseName,
                         reasonForDeleted);
    }
}
