/*
 * Creates data sets either for the current user or on another user's behalf. Both paths end in
 * CreateDataSetInnerAsync, which gets an acting user id, an owner id, the entity, its parameters,
 * fields and transformations, and the ETL start flags. The user path maps the input, checks create
 * permission, resolves the creation restriction and tests it against IsDirect. It then either
 * builds a sub-dataset from a parent or uses the mapped input. The admin path skips those checks,
 * verifies that both user ids exist and passes the acting user and the owner separately. Failures
 * come back as operation results rather than thrown exceptions.
 */
using System.Security.Claims;
using AutoMapper;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.SubDatasets;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Services;

public sealed partial class DataSetsService : IDataSetsService
{
    /// <summary>
    /// Here the caller is both acting user and owner, so the id from the users service is passed
    /// twice. Checks run as access, then restriction lookup, then mode compatibility, so a denied
    /// access is reported before any restriction problem.
    /// </summary>
    public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetAsync(DataSetViewModel dataSetInput, ClaimsPrincipal user, CancellationToken cToken = default)
    {
        var ownerId = await _usersService.GetCurrentUserIdAsync(cToken);
        var dataSet = _mapper.Map<DataSet>(dataSetInput);
        dataSet.OwnerId = ownerId;

        // The mapped entity reaches the permission check with OwnerId already set. Of the failures
        // below, only this one writes an audit record, with object id 0 because nothing has been
        // stored yet.
        var permitted = await _accessCheckerFacade.CheckCreateAsync<DataSet, int>(dataSet, cToken);
        
        if (!permitted)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, nameof(dataSet), dataSetInput.Name,
                operationObjectId: 0, operationResult: "Failed", message: "AccessDenied");
            return OperationResult.AccessDenied<CreateDataSetResponse>();
        }
        
        // A null restriction ends the call with an error. Otherwise its value drives both the mode
        // check and the origin recorded on the entity.
        var creationRestriction = await GetCreationRestrictionOrDefaultAsync(dataSetInput, cToken);
        if (creationRestriction is null)
        {
            return OperationResult.Error<CreateDataSetResponse>(new DataSourceRestrictionNotFoundException(_dataSetLocalizer["DataSourceRestrictionNotFound"].ToString()));
        }

        // When the restriction and IsDirect disagree, the result is Conflict with a localized
        // message rather than Error.
        if (!_directModeValidator.IsDataSetModeCompatible(creationRestriction.Value, dataSetInput.IsDirect))
        {
            return OperationResult.Conflict<CreateDataSetResponse>(new CreateDataSetResponse
            {
                Message = _dataSetLocalizer["DataSourceRestrictionAndValueIsDirectInonsistent"]
            });
        }
        
        // With a parent id, the sub-dataset service builds the entity from name, description,
        // owner and parent, so the mapped dataSet is not used on this branch. Parameters and
        // fields come from the created sub-dataset, while transformations still come from the
        // input.
        if (dataSetInput.ParentDatasetId != null)
        {
            var createSubDatasetArgs = new CreateSubDatasetArgs()
            {
                Name = dataSetInput.Name, Description = dataSetInput.Description, OwnerId = ownerId,
                ParentId = dataSetInput.ParentDatasetId.Value
            };
            DataSet createdDataSubDataset;
            try
            {
                createdDataSubDataset = await _subDatasetsService.CreateSubDatasetAsync(createSubDatasetArgs, cToken);

                // Only an unrestricted source (None) leaves the mode to the user (SelectedByUser);
                // every other restriction is inherited from the connection.
                createdDataSubDataset.DatasetCreationRestrictionOrigin = creationRestriction == DatasetCreationRestriction.None ? DatasetCreationRestrictionOrigin.SelectedByUser : DatasetCreationRestrictionOrigin.InheritedFromConnection;
            }
            catch (SubDatasetParentIsDirectException ex)
            {
                // A direct parent is reported with a localized message that wraps the original
                // exception. Any other exception is returned unchanged.
                return OperationResult.Error<CreateDataSetResponse>(new Exception(_dataSetLocalizer["SubDatasetParentIsDirect"], ex));
            }
            catch (Exception ex)
            {
                return OperationResult.Error<CreateDataSetResponse>(ex);
            }
            return await CreateDataSetInnerAsync(ownerId, ownerId, createdDataSubDataset, createdDataSubDataset.Parameters.ToDictionary(p => p.Name, p => p.Value),
                createdDataSubDataset.Fields, _mapper.Map<List<DataSetTransformation>>(dataSetInput.Transformations), dataSetInput.EtlTransferStart, dataSetInput.ForceTransferStart, cToken);
        }
        
        // Only this branch sets CreateDate here. The sub-dataset branch passes the entity as the
        // sub-dataset service returned it.
        dataSet.CreateDate = DateTime.UtcNow;
        dataSet.OwnerId = ownerId;
        dataSet.DatasetCreationRestrictionOrigin = creationRestriction == DatasetCreationRestriction.None ? DatasetCreationRestrictionOrigin.SelectedByUser : DatasetCreationRestrictionOrigin.InheritedFromConnection;

        return await CreateDataSetInnerAsync(ownerId, ownerId, dataSet, dataSetInput.Params,
            _mapper.Map<List<DataSetField>>(dataSetInput.Fields),
            _mapper.Map<List<DataSetTransformation>>(dataSetInput.Transformations),
            dataSetInput.EtlTransferStart, dataSetInput.ForceTransferStart, cToken);
    }

    /// <summary>
    /// Acts as userId while making ownerId the owner, and runs no permission, restriction or mode
    /// check of its own.
    /// </summary>
    public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetByAdminAsync(string ownerId, string userId,
        CreateDataSetByAdminRequest dataSetInput, CancellationToken cancellationToken = default)
    {
        // The acting user is looked up first, so when both ids are unknown the error names userId.
        // Each miss is audited as a failed create with object id 0.
        var user = await _usersService.GetUserByIdAsync(userId);
        if (user == null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", dataSetInput.Name,
                operationObjectId: 0, operationResult: "Failed", message: "User is not found");
            return OperationResult.Error<CreateDataSetResponse>(new ArgumentException(_localizer["UserIsNotFound"].ToString(), nameof(userId)));
        }

        var targetedUser = await _usersService.GetUserByIdAsync(ownerId);
        if (targetedUser == null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Create, "dataSet", dataSetInput.Name,
                operationObjectId: 0, operationResult: "Failed", message: "User is not found");
            return OperationResult.Error<CreateDataSetResponse>(new ArgumentException(_localizer["UserIsNotFound"].ToString(), nameof(ownerId)));
        }

        var dataSet = _mapper.Map<DataSet>(dataSetInput);

        dataSet.CreateDate = DateTime.UtcNow;
        dataSet.OwnerId = ownerId;

        // Transformations are stamped with the acting user, not the owner (fields carry no stamp).
        var fields = dataSetInput.Fields.Select(field => _mapper.Map<DataSetField>(field)).ToList();

        var transformations = dataSetInput.Transformations.Select(transformation =>
        {
            var transformationEntity = _mapper.Map<DataSetTransformation>(transformation);
            transformationEntity.TimeStamp = DateTime.UtcNow;
            transformationEntity.OwnerId = userId;
            return transformationEntity;
        }).ToList();

        // The acting user goes first and the owner second, matching the OwnerId stamped on the
        // transformations above.
        return await CreateDataSetInnerAsync(userId, ownerId, dataSet, dataSetInput.Params,
            fields, transformations, dataSetInput.EtlTransferStart, dataSetInput.ForceTransferStart, cancellationToken);
    }
}
