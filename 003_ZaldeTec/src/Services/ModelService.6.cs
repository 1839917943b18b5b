/*
 * Loads an application's model state, builds the section-access table and relationship entries for
 * the model view, and replaces one data set in the model with another. InitializeAsync fills the
 * shared application container first, and the later methods read the application from it.
 * ReplaceDataSetInModelAsync runs inside one application transaction. It loads both data sets with
 * their fields, reads the target's schema, and trims formulas on the current data set against that
 * schema. It then dispatches a replace command through the mediator, commits, and only then
 * publishes queued messages.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using ZaldeTec.Atomic;
using ZaldeTec.Audit;
using ZaldeTec.Author;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Facades;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataEditing;
using ZaldeTec.DataSetData;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.ExternalUserImport;
using ZaldeTec.Formulas;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Parsers;
using ZaldeTec.Infrastructure.Services.Cache;
using ZaldeTec.Infrastructure.Services.Exports.Common.Concrete;
using ZaldeTec.Infrastructure.Services.Exports.Data.Results;
using ZaldeTec.Infrastructure.Settings;
using ZaldeTec.Integration.Dtos;
using ZaldeTec.Managers;
using ZaldeTec.Mediators.Mappers;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.Common;
using ZaldeTec.Utilities;
using ZaldeTec.ViewModels.Model;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.ViewModels.UserSettings;

namespace ZaldeTec.Services;

public sealed partial class ModelService
{
    /// <summary>
    /// Fills the application container for the given id, then returns the model state wrapped in an
    /// operation result; a missing application yields NotFound with a null payload instead of an
    /// exception.
    /// </summary>
    public async Task<IOperationResult<ModelStateDTO>> InitializeAsync(Guid applicationId, CancellationToken cToken)
    {
        // The HasValue check below reads state that this call loads, so the call must come first.
        await _applicationDataContainer.InitializeAsync(applicationId, cToken);

        if (!_applicationDataContainer.Application.HasValue)
            return OperationResult.NotFound<ModelStateDTO>(null);

        // TokenMissingException is rethrown so it reaches the caller as an exception; every other
        // failure while building the model state becomes an Error result.
        try
        {
            var modelState = await GetModelStateAsync(cToken);
            return OperationResult.Success(modelState);
        }
        catch (TokenMissingException) { throw; }
        catch (Exception ex)
        {
            return OperationResult.Error<ModelStateDTO>(ex);
        }
    }

    /// <summary>
    /// Builds the model-view table for the section access table. Its name comes from the localizer,
    /// and its position and size stay null when there are no view settings. Every field is marked
    /// Common. Delete is the only editing flag that can be on, and only when isInPersonalDirectory
    /// is true; IsSac marks the table as the section access one.
    /// </summary>
    private async Task<ApplicationModelTable> GetSectionAccessApplicationModelTable(
        SectionAccessTableRepositoryModel sectionAccessTable,
        bool isInPersonalDirectory,
        CancellationToken cToken)
    {
        // The section access table shares its Id with an EtlTables row; FirstAsync throws if no
        // such row exists, and that row is only used for the schedule-possible check.
        var etlTable = await _db.EtlTables
            .FirstAsync(x => x.Id == sectionAccessTable.Id, cToken);

        return new ApplicationModelTable
        {
            Id = sectionAccessTable.Id,
            Name = _localizer["SectionAccessTable"],
            X = sectionAccessTable.ViewSettings?.X,
            Y = sectionAccessTable.ViewSettings?.Y,
            Width = sectionAccessTable.ViewSettings?.Width,
            Height = sectionAccessTable.ViewSettings?.Height,
            Fields = sectionAccessTable.Fields.Select(field => new ApplicationModelTableField
            {
                FiledId = field.Id,
                FieldType = DataSetFieldType.Common,
                ColumnName = field.ColumnName,
                ColumnAlias = field.ColumnAlias,
                DataType = field.DataType
            }).ToArray(),
            IsSchedulePossible = await etlTable.CheckSchedulePossibleAsync(_db, cToken),
            CanUpdate = false,
            CanDelete = isInPersonalDirectory,
            CanDuplicate = false,
            CanReplace = false,
            CanReadDataSource = true,
            IsSac = true,
        };
    }

    /// <summary>
    /// Returns null, not an error, in three cases: the caller lacks ModelAdministration rights on
    /// the application, the section-access service does not report Completed, or the table has no
    /// relationship.
    /// </summary>
    private async Task<ModelRelationshipViewModel> GetSectionAccessModelRelationshipViewModel(
        int applicationId,
        CancellationToken cToken)
    {
        var isAcceptable = await _accessCheckerFacade.CheckAsync<Database.Entities.Application, int>(
            applicationId,
            AllowOperationType.ModelAdministration,
            cToken);

        if (!isAcceptable)
            return null;

        var sacResponse = await _sectionAccessTablesService.GetAsync(applicationId, cToken);

        if (sacResponse.Status != StatusOperation.Completed)
            return null;

        var sac = sacResponse.Result;

        var sacRelationship = sac.Relationship;

        if (sacRelationship is null)
            return null;

        // Side is chosen by the reduction field position. Any value other than None puts the
        // section access table on the right, e.g. reduction field 5 on the table and related field
        // 9 on data set 3 gives Left = (3, 9), Right = (table, 5). With None the two sides swap.
        // DataSetId is nullable, and Value throws if it is empty.
        if (sacRelationship.ReductionFieldPosition is not ReductionFieldPosition.None)
            return new ModelRelationshipViewModel
            {
                Id = sacRelationship.Id,
                RightDatasetId = sac.Id,
                RightFieldId = sacRelationship.ReductionFieldId,
                LeftDatasetId = sacRelationship.DataSetId.Value,
                LeftFieldId = sacRelationship.RelatedFieldId,
                IsSac = true,
            };

        return new ModelRelationshipViewModel
        {
            Id = sacRelationship.Id,
            LeftDatasetId = sac.Id,
            LeftFieldId = sacRelationship.ReductionFieldId,
            RightDatasetId = sacRelationship.DataSetId.Value,
            RightFieldId = sacRelationship.RelatedFieldId,
            IsSac = true,
        };
    }

    /// <summary>
    /// Swaps currentDataSetId for targetDataSetId in the application's model. Both data sets must
    /// belong to applicationId, and the caller must be allowed to operate on the target. Failures
    /// are returned as Conflict, NotFound, Forbidden or Error results rather than thrown.
    /// </summary>
    public async Task<IOperationResult> ReplaceDataSetInModelAsync(
        int applicationId,
        int targetDataSetId,
        int currentDataSetId,
        string userId,
        CancellationToken cToken
    )
    {
        // The measurement scope lives until the method returns, so it covers rollbacks and early
        // returns too.
        using var _ = EventMeasureLogger.Measure(_eventLogger, new ModelReplaceEventLogMessage());

        // The transaction is opened before the try block so both catch branches can roll it back;
        // await using disposes it on every exit path.
        var transaction = await _applicationDataContainer.ApplicationTransaction(_db, cToken);
        await using (transaction.ConfigureAwait(false))
        {
            try
            {
                // An early return here leaves the transaction uncommitted.
                if (!_applicationDataContainer.Application.HasValue)
                    return OperationResult.Conflict(
                        statusCode: OperationStatusCode.IdIncorrect,
                        title: _localizer["ApplicationNotFound"]);

                var app = await _applicationDataContainer.Application.GetValueAsync(cToken);

                // Only the target data set is checked here; the current data set's permission flag
                // is computed later for the mapper options only.
                if (!_userClaimsWorker.UserClaims.CheckDataSetAllowsOperations(targetDataSetId))
                    return OperationResult.Forbidden();

                // Filtering on applicationId as well as the id means a data set from another
                // application is reported as not found. SingleOrDefaultAsync throws if more than
                // one row matches. ColumnAlias is the plain column name unless ClientSql is set;
                // then it is prefixed, e.g. "Amount" becomes "t.Amount".
                var dataSet = await _db.DataSets
                    .Where(x => x.Id == currentDataSetId && x.ApplicationId == applicationId)
                    .Select(x => new DataSet
                    {
                        Id = x.Id,
                        ApplicationId = x.ApplicationId,
                        Name = x.Name,
                        X = x.X,
                        Y = x.Y,
                        Width = x.Width,
                        Height = x.Height,
                        RelationshipId = x.RelationshipId,
                        Fields = _db.DataSetFields
                            .Where(y => y.DataSetId == currentDataSetId && y.ApplicationId == applicationId)
                            .Select(y => new DataSetField
                            {
                                Id = y.Id,
                                DataSetId = y.DataSetId,
                                ApplicationId = y.ApplicationId,
                                DataSetFieldType = DataSetFieldType.Common,
                                ColumnName = y.ColumnName,
                                ColumnAlias = y.ClientSql == null ? y.ColumnName : "t." + y.ColumnName,
                                DataType = y.DataType,
                                ClientSql = y.ClientSql,
                                EvvivioModelColumnType = y.EvvivioModelColumnType,
                                IsValuesCountLimitExceeded = y.IsValuesCountLimitExceeded,
                                IsDefaultName = y.IsDefaultName,
                            })
                            .ToArray()
                    })
                    .SingleOrDefaultAsync(cToken);

                if (dataSet is null)
                    return OperationResult.NotFound(title: _localizer["DataSetNotFound"]);

                // Field copies with the same alias rule; these copies, not dataSet.Fields, go to
                // the formula trimming and into the command.
                var currentDataSetFields = dataSet.Fields
                        .Select(x => new DataSetField
                        {
                            Id = x.Id,
                            DataSetId = x.DataSetId,
                            ApplicationId = x.ApplicationId,
                            DataSetFieldType = DataSetFieldType.Common,
                            ColumnName = x.ColumnName,
                            ColumnAlias = x.ClientSql == null ? x.ColumnName : "t." + x.ColumnName,
                            DataType = x.DataType,
                            ClientSql = x.ClientSql,
                            EvvivioModelColumnType = x.EvvivioModelColumnType,
                            IsValuesCountLimitExceeded = x.IsValuesCountLimitExceeded,
                            IsDefaultName = x.IsDefaultName,
                        })
                    .ToArray();

                // A second DataSet object whose Fields points at the same array as dataSet.Fields,
                // so changes to one array are seen through both.
                var dataSetEntity = new DataSet
                {
                    Id = dataSet.Id,
                    ApplicationId = dataSet.ApplicationId,
                    Name = dataSet.Name,
                    X = dataSet.X,
                    Y = dataSet.Y,
                    Width = dataSet.Width,
                    Height = dataSet.Height,
                    RelationshipId = dataSet.RelationshipId,
                    Fields = dataSet.Fields
                };

                // Same projection as above, for the data set that takes the current one's place.
                var updatedDataSet = await _db.DataSets
                    .Where(x => x.Id == targetDataSetId && x.ApplicationId == applicationId)
                    .Select(x => new DataSet
                    {
                        Id = x.Id,
                        ApplicationId = x.ApplicationId,
                        Name = x.Name,
                        X = x.X,
                        Y = x.Y,
                        Width = x.Width,
                        Height = x.Height,
                        RelationshipId = x.RelationshipId,
                        Fields = _db.DataSetFields
                            .Where(y => y.DataSetId == targetDataSetId && y.ApplicationId == applicationId)
                            .Select(y => new DataSetField
                            {
                                Id = y.Id,
                                DataSetId = y.DataSetId,
                                ApplicationId = y.ApplicationId,
                                DataSetFieldType = DataSetFieldType.Common,
                                ColumnName = y.ColumnName,
                                ColumnAlias = y.ClientSql == null ? y.ColumnName : "t." + y.ColumnName,
                                DataType = y.DataType,
                                ClientSql = y.ClientSql,
                                EvvivioModelColumnType = y.EvvivioModelColumnType,
                                IsValuesCountLimitExceeded = y.IsValuesCountLimitExceeded,
                                IsDefaultName = y.IsDefaultName,
                            })
                            .ToArray()
                    })
                    .SingleOrDefaultAsync(cToken);

                if (updatedDataSet is null)
                    return OperationResult.NotFound(title: _localizer["DataSetNotFound"]);

                // Target field copies, passed into the command alongside the mapped target data
                // set.
                var updatedDataSetFields = updatedDataSet.Fields
                        .Select(x => new DataSetField
                        {
                            Id = x.Id,
                            DataSetId = x.DataSetId,
                            ApplicationId = x.ApplicationId,
                            DataSetFieldType = DataSetFieldType.Common,
                            ColumnName = x.ColumnName,
                            ColumnAlias = x.ClientSql == null ? x.ColumnName : "t." + x.ColumnName,
                            DataType = x.DataType,
                            ClientSql = x.ClientSql,
                            EvvivioModelColumnType = x.EvvivioModelColumnType,
                            IsValuesCountLimitExceeded = x.IsValuesCountLimitExceeded,
                            IsDefaultName = x.IsDefaultName,
                        })
                    .ToArray();

                var updatedDataSetEntity = new DataSet
                {
                    Id = updatedDataSet.Id,
                    ApplicationId = updatedDataSet.ApplicationId,
                    Name = updatedDataSet.Name,
                    X = updatedDataSet.X,
                    Y = updatedDataSet.Y,
                    Width = updatedDataSet.Width,
                    Height = updatedDataSet.Height,
                    RelationshipId = updatedDataSet.RelationshipId,
                    Fields = updatedDataSet.Fields
                };

                // Failure here is thrown and lands in one of the catch blocks below, which roll
                // back.
                var sacResult = await _sectionAccessTablesService.GetOneAsync(applicationId, cToken);

                sacResult.ThrowIfUnsuccessfull(_localizer);

                var sac = sacResult.Result;

                // Keyed by data set id as a string and holding only the target's schema.
                var tablesResult = new Dictionary<string, DataHolderWrapper>();

                MaterializingResult materializingResult;
                // The data source is built from the application and the target data set and
                // disposed once the schema is read; a failed materialization throws before
                // anything is added.
                using (var dataHolder = new AnyDataSource(
                    DataSourceControllerParameters.FromObjects(
                        app, updatedDataSet
                    )))
                {
                    materializingResult = await dataHolder.TryMaterializeSchemaAsync(cToken);
                    materializingResult.ThrowIfUnsuccessfull(_localizer);

                    tablesResult.Add(
                        updatedDataSet.Id.ToString(), materializingResult.Schema);
                }

                // Turns the schema into model tables, parsing the string key back into the data
                // set id; each column keeps its type, length, precision, scale, nullability, key
                // and sorting.
                var tables = tablesResult.Select(x => new DataModelTable
                {
                    Id = System.Int32.Parse(x.Key),
                    Name = x.Value.Name,
                    Fields = x.Value.Columns.Select(y => new DataHolderColumnWrapper
                    {
                        ColumnName = y.ColumnName,
                        DataType = y.DataType,
                        IsFixedLength = y.IsFixedLength,
                        IsNullable = y.IsNullable,
                        IsPrimary = y.IsPrimary,
                        Length = y.Length,
                        Precision = y.Precision,
                        Sorting = y.Sorting,
                        Scale = y.Scale
                    }).ToArray()
                }).ToArray();

                // Given the current data set, its field copies and the target's schema tables, so
                // formula checks run against the columns the replacement actually has.
                DataModelFormulaCompiler.RemoveUnsupportedFormulas(dataSetEntity, currentDataSetFields, dataSet.Id, tables);

                // The publisher is fetched before dispatch and passed into the command; the
                // messages it collects are sent only by PublishAsync after the commit.
                var publisher = await _uow.GetPublisherAsync(cToken);

                // Each mapping gets the container's application flag, the per-data-set operation
                // permission and the application's IsIrreversible value; the command also receives
                // the section access table and userId.
                var (dataSetReplacingInModelMessage, externalRelationsWereUpdated) = await _mediator.DispatchAsync(
                    new ReplaceDataSetInModelCommand(
                        dataSet: (DataSet: _mapper.Map<DataSet>(dataSetEntity, opts => new DataSetMapperOptions(_applicationDataContainer.Application.HasValue, _userClaimsWorker.UserClaims.CheckDataSetAllowsOperations(dataSetEntity.Id), app.IsIrreversible)), DataSetFields: currentDataSetFields),
                        updatedDataSet: (DataSet: _mapper.Map<DataSet>(updatedDataSetEntity, opts => new DataSetMapperOptions(_applicationDataContainer.Application.HasValue, _userClaimsWorker.UserClaims.CheckDataSetAllowsOperations(updatedDataSetEntity.Id), app.IsIrreversible)), DataSetFields: updatedDataSetFields),
                        sectionAccessTable: sac,
                        userId: userId,
                        publisher: publisher,
                        cToken: cToken
                    ),
                    cToken
                );

                // Commit comes before publishing so messages go out only after the replacement is
                // stored.
                await transaction.CommitAsync(cToken);

                await _uow.PublishAsync(cToken);

                return OperationResult.Success();
            }
            catch (BusinessException ex)
            {
                // Business rule failures are returned as Conflict with the exception's localized
                // message, after the transaction is rolled back.
                await transaction.RollbackAsync(cToken);

                return OperationResult.Conflict(
                    statusCode: OperationStatusCode.IdIncorrect,
                    detail: ex.LocalizedMessage
                );
            }
            catch (Exception ex)
            {
                // Any other failure is rolled back, logged with the method name, and converted
                // into an Error result.
                await transaction.RollbackAsync(cToken);

                _logger.LogError(
                    ex,
                    $"Произошла ошибка при {nameof(ModelService.ReplaceDataSetInModelAsync)}");

                return OperationResult.Error(ExceptionConverter.Convert(ex));
            }
        }
    }
}
