/*
 * Deletes data sets and builds an admin view of a single data set. DeleteDataSetAsync loads the
 * data set with its fields and asks the access checker. If access is granted, it hands off to
 * DeleteDataSetNoAccessCheckAsync. That method strips the data set's field filters from each
 * linked application, drops warehouse storage, removes the data set or its sub-dataset, notifies
 * listeners and saves. Audit records are written only when needAudit is true.
 * AdminGetOneDataSetAsync reads the entity without tracking and adds owner name, connected
 * resources and connected rules from other services.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Constants.Folders;
using ZaldeTec.Core.Constants.AuditSchema;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Enums.TimeZones;
using ZaldeTec.Core.Enums.Validation;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.Databases.Queries.Interfaces;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.Creators;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.DTOs.DataSetFilters;
using ZaldeTec.FileHandlers;
using ZaldeTec.Helpers;
using ZaldeTec.Helpers.Names;
using ZaldeTec.Logging;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.QueryConstructors.Columns.Int32;
using ZaldeTec.QueryConstructors.CriteriaRows;
using ZaldeTec.QueryConstructors.CriteriaRows.Common;
using ZaldeTec.QueryConstructors.CriteriaRows.Groups;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.SerializationTypes.Other.Dataset;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.SerializationTypes.Responses.HandlerResults.General;
using ZaldeTec.Services.Calculations.ValueTypeCalculations;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Models;
using ZaldeTec.Services.Queries.Datasets;
using ZaldeTec.SpecialSchemas;
using ZaldeTec.ViewModels.DataSet;
using PromoteDataSetFromStorageOptions = ZaldeTec.SpecialSchemas.PromoteDataSetFromStorageOptions;

namespace ZaldeTec.Services;

public sealed partial class DataSetsService : IDataSetsService
{
    public async Task<IOperationResult> DeleteDataSetAsync(int datasetId, bool needAudit,
        CancellationToken cToken = default)
    {
        // Fields are included because the no-check delete reads the field ids from this loaded
        // collection to remove filters.
        var dataset = await _db.DataSets.Include(s => s.Fields).FirstOrDefaultAsync(f => f.Id == datasetId, cToken);
        if (dataset == null)
        {
            if (needAudit)
            {
                // No entity exists here, so the audit record carries a null name and id 0.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet", null, 0,
                    "Failed",
                    "DataSet is not found");
            }

            return OperationResult.Error(new Exception(_localizer["DataSetIsNotFound"]));
        }

        // Name and id are copied before the access check so the denied audit record below can
        // still name the data set.
        var name = dataset.Name;
        var id = dataset.Id;

        var hasAccess = await _accessCheckerFacade.CheckAsync(
            AllowOperationType.Delete,
            dataset, null,
            cToken);
        if (hasAccess)
        {
            // The success audit record, if requested, is written inside the no-check method, so it
            // is not repeated here.
            return await DeleteDataSetNoAccessCheckAsync(dataset, needAudit, cToken);
        }

        if (needAudit)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet", name, id,
                "Failed",
                "AccessDenied");
        }

        return OperationResult.AccessDenied();
    }

    /// <summary>
    /// Callers are expected to have checked access already. The data set should come with Fields
    /// loaded, or no field ids are collected and no filters are removed.
    /// </summary>
    public async Task<IOperationResult> DeleteDataSetNoAccessCheckAsync(DataSet targetDataSet, bool needAudit,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(targetDataSet, nameof(targetDataSet));
        var name = targetDataSet.Name;
        var id = targetDataSet.Id;
        var fieldIds = targetDataSet.Fields.Select(f => f.Id).ToArray();
        // Applications linked through ApplicationDataSets each lose the filters that point at this
        // data set's fields.
        var applicationsIdsToUpdate = await _db.ApplicationDataSets
            .Where(s => s.DataSetId == targetDataSet.Id)
            .Select(s => s.ApplicationId).ToArrayAsync(cToken);
        foreach (var appId in applicationsIdsToUpdate)
        {
            await _filterService.RemoveFiltersAsync(appId, fieldIds);
        }

        if (needAudit)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet", name, id,
                "Success",
                "Dataset was deleted");
        }

        var storage = _dataHandlersService.GetDefaultStorableHandler();

        // A failure to drop the warehouse table is swallowed, so the database removal below still
        // proceeds.
        try
        {
            await storage.DeleteDataWarehouseEtlTableStorageAsync(targetDataSet, cToken);
        }
        catch (Exception)
        {
            // ignored
        }

        // Sheet-based data sets (Xls and Csv) are removed through the sub-dataset service. Every
        // other type is removed from the context directly.
        switch (targetDataSet.Type)
        {
            case EtlTableType.XlsSheet:
            case EtlTableType.CsvSheet:
                await _subDatasetsService.RemoveSubDatasetAsync(targetDataSet.Id, cToken);
                break;
            default:
                _db.DataSets.Remove(targetDataSet);
                break;
        }

        // Listeners are notified while the removal is still pending in the context. The single
        // SaveChangesAsync that follows then commits the pending changes.
        await _resourceMediator.Notify(targetDataSet, ChangeType.Deleted, cToken);

        await _db.SaveChangesAsync(cToken);
        return OperationResult.Success();
    }

    public async Task<IOperationResult<AdminDataSetRelatedDto?>> AdminGetOneDataSetAsync(int dataSetId)
    {
        // Zero or negative ids are rejected as an error rather than reported as NotFound.
        if (dataSetId <= 0)
        {
            return OperationResult.Error<AdminDataSetRelatedDto?>(new ArgumentNullException(nameof(dataSetId)));
        }

        // AsNoTracking is used because the entity is only mapped to a DTO and never saved.
        var dataSetEntity = await _db.DataSets
            .Include(p => p.DataSource)
            .Include(p => p.DataTransferJobInfos)
            .AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == dataSetId);
        if (dataSetEntity == null)
        {
            return OperationResult.NotFound<AdminDataSetRelatedDto?>(null);
        }

        var result = _mapper.Map<AdminDataSetRelatedDto>(dataSetEntity);
        var owner = await _usersService.GetUserByIdAsync(dataSetEntity.OwnerId);
        // When the owner lookup returns null, OwnerName stays null instead of failing.
        result.OwnerName = owner?.UserName;
        result.ConnectedResources = await _relatedEntitiesService.GetConnectedResourcesAsync(dataSetId,
            ResourceType.DataSet);
        result.ConnectedRules = await _relatedEntitiesService.GetConnectedRulesAsync(dataSetId,
            ResourceType.DataSet);

        return OperationResult.Success(result);
    }
}
