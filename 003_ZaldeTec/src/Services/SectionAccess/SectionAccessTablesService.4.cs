/*
 * Turns a dataset attached to an application into a section access table that copies the dataset's
 * fields, parameters, transformations and canvas position. The user's transform access is checked
 * first. Parameters and transformations are read before a database transaction opens; all writes
 * after that share the transaction. A model relationship that touches the dataset is rebuilt
 * against the new table, and the dataset's link to the application is removed. Metadata and the
 * last successful transfer record are copied, and the warehouse table is duplicated into the
 * section access schema before the commit.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Repositories.Implementation.DataSet;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.Interfaces;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.SectionAccess
{
    public sealed partial class SectionAccessTablesService : ModelRelationshipsValidator, ISectionAccessTablesService
    {
        public async Task<IOperationResult> CreateSectionAccessTableAsync(int applicationId, int datasetId, CancellationToken cToken)
        {
            var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

            var checkAccessResult = await CheckAccessToTransformAsync(applicationId, currentUserId, cToken);
            // Statuses not listed here, including Success, fall through and the conversion goes
            // on.
            switch (checkAccessResult.Status)
            {
                case StatusOperation.Exception: return OperationResult.Error(checkAccessResult.Exception);
                case StatusOperation.NotFound: return OperationResult.NotFound(checkAccessResult.Exception);
                case StatusOperation.AccessDenied: return OperationResult.AccessDenied();
            }
            var relatedDataResponse = await GetDataSetRelatedDataAsync(applicationId, datasetId, cToken);
            // Supplies the dataset, its application link (with canvas position), its fields and an
            // optional relationship to another model item.
            if (relatedDataResponse.Status != StatusOperation.Success) return relatedDataResponse;
            var relatedDataDto = relatedDataResponse.Result;
            var parametersResult = await _dataSetParameterRepository
                .GetAllWhereAsync(new DataSetParameterRepositoryFilter()
                {
                    DataSetId = new() { Equal = datasetId }
                }, cToken);
            // Only an Exception status aborts; any other non-success status leaves the table
            // without parameters (null list).
            if (parametersResult.Status == StatusOperation.Exception) return parametersResult;
            var schemaName = _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName;
            var parameters = parametersResult.Status == StatusOperation.Success
                ? parametersResult.Result
                    .Select(x => new SectionAccessTableParameterRepositoryModel()
                    {
                        Name = x.Name,
                        Value = x.Value,
                    }).ToList()
                : null;
            var transformationsResult = await _dataSetTransformationRepository
                .GetAllWhereAsync(new DataSetTransformationRepositoryFilter()
                {
                    DataSetId = new() { Equal = datasetId }
                }, cToken);
            // Same rule as for parameters: any status other than Success or Exception gives null
            // transformations.
            if(transformationsResult.Status == StatusOperation.Exception) return transformationsResult;
            var transformations = transformationsResult.Status == StatusOperation.Success
                ? transformationsResult.Result
                    .Select(x => new SectionAccessTableTransformationRepositoryModel()
                    {
                        SortOrder = x.SortOrder,
                        HasError = x.HasError,
                        TransformType = x.TransformType,
                        TransformationTyped = x.TransformationTyped,
                        TimeStamp = DateTime.UtcNow,
                        OwnerId = currentUserId,
                    }).ToList()
                : null;
            // Every early return below disposes the transaction without committing, so EF Core
            // rolls back the table, relationship and deletions already written.
            await using var transaction = await _db.Database.BeginTransactionAsync(cToken);

            var fields = relatedDataDto.Fields
                .Select(x => new SectionAccessTableFieldRepositoryModel()
                {
                    ColumnAlias = x.ColumnAlias,
                    ColumnName = x.ColumnName,
                    DataType = x.DataType,
                }).ToList();
            // X, Y, Height and Width come from the application dataset link, so the new table
            // takes the dataset's place on the canvas.
            var repoModel = new SectionAccessTableRepositoryModel()
            {
                DataSourceId = relatedDataDto.DataSet.DataSourceId,
                ApplicationId = applicationId,
                OwnerId = currentUserId,
                Parameters = parameters,
                Fields = fields,
                Transformations = transformations,
                ViewSettings = new SectionAccessTableViewSettingsRepositoryModel()
                {
                    X = relatedDataDto.ApplicationDataSet.X,
                    Y = relatedDataDto.ApplicationDataSet.Y,
                    Height = relatedDataDto.ApplicationDataSet.Height,
                    Width = relatedDataDto.ApplicationDataSet.Width,
                }
            };
            var sectionAccessTableCreateResult = await _sectionAccessTableRepository.CreateAsync(repoModel, cToken);
            if (sectionAccessTableCreateResult.Status != StatusOperation.Success) return sectionAccessTableCreateResult;
            // The created model carries the new field ids; the relationship and metadata steps
            // below depend on them.
            var createdModel = sectionAccessTableCreateResult.Result!;
            if (relatedDataDto.Relationship != null)
            {
                var relationship = relatedDataDto.Relationship;
                int[] relationshipFieldsIds = [relationship.LeftFieldId, relationship.RightFieldId];
                // The reduction field is the first dataset field whose id is one of the two
                // relationship ends, and the related field is the other end. Example: LeftFieldId
                // 5, RightFieldId 9, dataset owns field 9, so reduction is 9 and related is 5.
                var reductionField = relatedDataDto.Fields.First(x => relationshipFieldsIds.Contains(x.Id));
                var relatedField = relationshipFieldsIds.First(x => x != reductionField.Id);
                // A reduction field whose alias is in the required-field list is rejected; the
                // table already created is rolled back with the transaction.
                if (_requiredFieldsNames.Contains(reductionField.ColumnAlias))
                    return OperationResult
                        .Error(new Exception(_localizer["RequiredFieldInRelationship"]));
                var sectionAccessTableRelationship = new SectionAccessTableRelationshipRepositoryModel()
                {
                    SectionAccessTableId = createdModel.Id,
                    RelatedFieldId = relatedField,
                    ReductionFieldId = createdModel.Fields.First(x => x.ColumnAlias == reductionField.ColumnAlias).Id,
                    ReductionFieldPosition = relationship.LeftFieldId == relatedField
                        ? ReductionFieldPosition.Right
                        : ReductionFieldPosition.Left
                };
                var resultRelationship = await _relationshipRepository.CreateAsync(sectionAccessTableRelationship, cToken);
                if (resultRelationship.Status != StatusOperation.Success)
                    return resultRelationship;

                // The old dataset relationship is deleted only after its section access
                // replacement is saved.
                var previousRelationshipDeletingResult = await _modelRelationshipRepository
                    .DeleteByIdAsync(relationship.Id, cToken);
                if (previousRelationshipDeletingResult.Status != StatusOperation.Success)
                    return previousRelationshipDeletingResult;
            }
            // Removes the dataset from the application so the section access table takes its
            // place.
            var deleteResult = await _applicationDataSetRepository.DeleteByIdAsync(relatedDataDto.ApplicationDataSet.Id, cToken);
            if (deleteResult.Status != StatusOperation.Success)
                return deleteResult;
            var copyMetaInformationResult = await _dataSetMetaInformationService.CopyMetaInformationAsync(datasetId,
                createdModel.Id,
                createdModel.Fields.ToDictionary(x => x.Id, v => v.Id),
                cToken);
            // Only an Exception status stops the conversion; other failures of the copy steps are
            // ignored.
            if (copyMetaInformationResult.Status == StatusOperation.Exception) return copyMetaInformationResult;
            var copyTransferInfoResult = await _dataTransferJobsInfosService
                .CopyLastSuccessDataTransferInfoAsync(datasetId, createdModel.Id, cToken);
            if (copyTransferInfoResult.Status == StatusOperation.Exception)
                return copyTransferInfoResult;

            try
            {
                var queueTableName = DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(createdModel.Id);
                var datasetTableName = DwhTableNameHelper.GetEtlTableName<DataSet>(datasetId);
                // A DwhSchema parameter on the dataset overrides the default warehouse sources
                // schema.
                var datasetSchemaName = parametersResult.Result?.Find(x => x.Name == "DwhSchema")?.Value
                    ?? _databaseSettings.DataWarehouse.Sources.All.SchemaName;
                var dataHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();
                // Copies the dataset's warehouse table into the section access schema under the
                // new table's ETL name.
                await dataHandler.DuplicateTableAsync(datasetSchemaName, schemaName, datasetTableName, queueTableName,
                    true, cToken);
            }
            catch (Exception exception)
            {
                // The full exception goes to the log while the caller gets only a localized
                // message; returning here also rolls back the transaction.
                _logger.LogError("An error occured while transferring data: {exception}", exception);
                return OperationResult.Error(new Exception(_localizer["Transfer"]));
            }

            // Commit happens only after the warehouse copy succeeds.
            await transaction.CommitAsync(cToken);
            return OperationResult.Success();
        }
    }
}
