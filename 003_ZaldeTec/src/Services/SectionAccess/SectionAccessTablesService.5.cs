/*
 * Sets the field relationship for a section access table, checks whether the current user sees
 * every record of an application's section access table, and deletes a table's warehouse storage
 * together with its record. The update and delete paths load the table by id, then refuse to
 * continue unless IsApplicationPersonalAsync passes for the table's application. The full-access
 * check resolves the table when none is passed in and returns success at once for users with
 * personal access to the application's directory. For other users it queries the table's data
 * under their section access context and takes the answer from a snapshot built from the query
 * rows. Repository statuses are mapped onto operation results.
 */
using System.Data;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.DTOs.DataWarehouse;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataWarehouseConnectionHandlers;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Models.Directory;
using ZaldeTec.Repositories.DirectoryRepositories;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Repositories.RepositoryModel.Users;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.DataAccessControlServices;
using ZaldeTec.Services.Dax;
using ZaldeTec.Services.Directory;
using ZaldeTec.Services.Formulas;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Clusters;
using ZaldeTec.Services.UserIdentity;
using ZaldeTec.ViewModels.Relations;

namespace ZaldeTec.Services.SectionAccess;

public sealed partial class SectionAccessTablesService : ModelRelationshipsValidator, ISectionAccessTablesService
{
    public async Task<IOperationResult> UpdateRelationshipAsync(SectionAccessTableRelationshipViewModel input, int tableId, CancellationToken cToken)
    {
        var tableRepositoryModelOperationResult =
            await _sectionAccessTableRepository.GetByIdAsync(tableId, cToken);

        // Only Error and NotFound stop here; any other status goes on to use the loaded Result.
        switch (tableRepositoryModelOperationResult.Status)
        {
            case StatusOperation.Error:
                return OperationResult.Error(tableRepositoryModelOperationResult.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound();
        }

        var table = tableRepositoryModelOperationResult.Result;

        // Only callers for whom the table's application passes the personal check may change its
        // relationship.
        if (!await IsApplicationPersonalAsync(table.ApplicationId, null, cToken))
            return OperationResult.AccessDenied();

        var validateResult = await ValidateAsync(input.LeftFieldId, input.RightFieldId, table.ApplicationId, cToken);

        // A field type mismatch is reported with a localized message instead of the validator's
        // own exception, while other failures are returned unchanged just below.
        if (validateResult is { IsSuccess: false, Exception: ModelRelationshipFieldTypeValidationException })
            return OperationResult.Error(new Exception(_localizer["ModelRelationshipFieldTypeValidationError"].ToString()));

        if (!validateResult.IsSuccess)
            return validateResult;

        // The reduction field is the input field that belongs to this table, and the other field
        // becomes the related one. For example, with table fields {5, 6}, left 6 and right 40 give
        // reduction 6, related 40 and position Left, while left 40 and right 5 give reduction 5,
        // related 40 and position Right.
        var reductionFieldId = table.Fields.Select(x => x.Id).Contains(input.LeftFieldId)
            ? input.LeftFieldId
            : input.RightFieldId;

        // First throws if neither input field belongs to the table. A field whose alias is in
        // _requiredFieldsNames cannot be the reduction field.
        if (_requiredFieldsNames.Contains(table.Fields.First(x => x.Id == reductionFieldId).ColumnAlias))
            return OperationResult.Error(new Exception((string)_localizer["RequiredFieldInRelationship"]));

        var repositoryModel = new SectionAccessTableRelationshipRepositoryModel
        {
            SectionAccessTableId = tableId,
            ReductionFieldId = reductionFieldId,
            RelatedFieldId = reductionFieldId == input.LeftFieldId
                ? input.RightFieldId
                : input.LeftFieldId,
            ReductionFieldPosition = reductionFieldId == input.LeftFieldId
                ? ReductionFieldPosition.Left
                : ReductionFieldPosition.Right
        };

        // The table holds a single Relationship, so a new one is created when it is absent and the
        // existing one is overwritten by id otherwise.
        var repoOperationResult = table.Relationship == null
            ? await _relationshipRepository.CreateAsync(repositoryModel, cToken)
            : await _relationshipRepository.UpdateAsync(table.Relationship.Id, repositoryModel, cToken);

        // Any status other than Ok, NotFound or Error becomes a NotSupportedException that names
        // the repository call that was used.
        return repoOperationResult.Status switch
        {
            StatusOperation.Ok => OperationResult.Success(),
            StatusOperation.NotFound => OperationResult.NotFound(),
            StatusOperation.Error => OperationResult.Error(repoOperationResult.Exception),
            _ => OperationResult.Error(new NotSupportedException(
                $"{(table.Relationship == null ? "CreateAsync" : "UpdateAsync")} {repoOperationResult.Status} handling is not implemented"))
        };
    }
    
    /// <summary>
    /// Checks whether the current user has full access (all records without restrictions)
    /// to the specified data access table by executing a dynamic query.
    /// </summary>
    /// <param name="appId">Application identifier.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>Success if user has full access, AccessDenied otherwise.</returns>
    public async Task<IOperationResult> HasFullAccessAsync(Guid appId, SectionAccessTableRepositoryModel sectionAccessTable,
        CancellationToken cToken)
    {
        // The application is loaded first because its Id resolves the table and its Directory
        // drives the personal-access shortcut.
        var application = await _applicationRepository.GetAppAsync(appId, cToken);

        // When the caller passes no table, the application's own table is fetched, and a failed
        // lookup is returned as is.
        if (sectionAccessTable == null)
        {
            var getTableResult = await GetAsync(application.Id, cToken);
            if (!getTableResult.IsSuccess)
            {
                return getTableResult;
            }

            sectionAccessTable = getTableResult.Result;
        }

        var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
        // Users with personal access get full access without any data query.
        if (application.Directory.IsAccessibleAsPersonal(currentUserId))
        {
            return OperationResult.Success();
        }

        // Only the table Id is set on the DTO handed to the data query.
        var tableViewModel = new SectionAccessTableDTO
        {
            Id = sectionAccessTable.Id,
        };

        SectionAccessUserContext sectionUserContext;
        // Any exception while building the user's context is returned as an Error result instead
        // of propagating.
        try
        {
            sectionUserContext = await GetSectionAccessUserContextAsync(currentUserId, cToken);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }

        var dataAccessTableResult = await GetAccessTableDataAsync(tableViewModel, sectionUserContext, cToken);

        // Every non-Ok status, NotFound included, is reported as Error carrying the result's
        // exception.
        if (dataAccessTableResult.Status != StatusOperation.Ok)
        {
            return OperationResult.Error(dataAccessTableResult.Exception);
        }

        // The query's result values are condensed into a snapshot, and its IsFullAccess flag alone
        // decides Success or AccessDenied.
        var snapshot = BuildSectionAccessSnapshot(dataAccessTableResult.Result.QueryData.QueryResult.Values);

        // Check if user has full access
        var hasFullAccess = snapshot.IsFullAccess;

        return hasFullAccess
            ? OperationResult.Success()
            : OperationResult.AccessDenied();
    }
    
    /// <summary>
    /// Deletes SA ETL table storage and database record.
    /// </summary>
    public async Task<IOperationResult> DeleteAsync(int id, CancellationToken cToken)
    {
        var viewModelRes = await _sectionAccessTableRepository.GetByIdAsync(id, cToken);

        // Any non-Ok lookup result is returned unchanged, so NotFound stays NotFound.
        if (viewModelRes.Status != StatusOperation.Ok)
        {
            return viewModelRes;
        }
        
        if (!await IsApplicationPersonalAsync(viewModelRes.Result.ApplicationId, null, cToken))
        {
            return OperationResult.AccessDenied();
        }

        // Warehouse storage is removed before the database record. If that step throws, the error
        // is logged and the record is kept, so the table still exists for another delete attempt.
        try
        {
            var dwhHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();
            await dwhHandler.DeleteDataWarehouseEtlTableStorageAsync(id, cToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while deleting section access table {SectionAccessTableId} from DWH", id);
            return OperationResult.Error(ex);
        }

        return await _sectionAccessTableRepository.DeleteByIdAsync(id,
            cToken);
    }
}
